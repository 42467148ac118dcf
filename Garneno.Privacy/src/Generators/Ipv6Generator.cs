using System.Security.Cryptography;
using System.Text;

namespace Garneno.Privacy.Generators;

/// <summary>
/// A fake IPv6 inside 2001:0db8::/32, the RFC 3849 documentation prefix, plus a
/// collision fallback.
/// </summary>
/// <example>
/// <code>
/// var gen = new Garneno.Privacy.Generators.Ipv6Generator();
/// var fake = gen.Generate("2001:db8:1a2b::1", seed: 42);
/// bool reserved = gen.IsReservedForFiction(fake);
/// // always true
/// </code>
/// </example>
public sealed class Ipv6Generator : IGenerator
{
    /// <inheritdoc />
    public TokenType Type => TokenType.Ipv6;

    /// <inheritdoc />
    public string Generate(string original, int seed)
    {
        // Empty input throws before hashing, so every fake comes from a non-empty original.
        ArgumentException.ThrowIfNullOrEmpty(original);
        return SelfCollisionGuard.EnsureNotIdentity(original, seed, Mint, PerturbCollidingFake);
    }

    /// <summary>
    /// The collision fallback: flips the low bit of the fake's final hex digit,
    /// which keeps the address inside the documentation prefix.
    /// </summary>
    internal static string PerturbCollidingFake(string fake) => fake[..^1] + SelfCollisionGuard.FlipLowHexBit(fake[^1]);

    private static string Mint(string original, int seed)
    {
        // The seed goes into the hash, so one original gets a different fake under each seed.
        // Invariant formatting keeps a negative seed's text the same on every machine.
        byte[] digest = SHA256.HashData(Encoding.UTF8.GetBytes(string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{seed}|{original}")));

        // Thirty-nine characters: eight four-digit hextets and seven colons.
        StringBuilder fake = new StringBuilder(39);
        fake.Append("2001:0db8");
        for (int i = 0; i < 6; i++)
        {
            // Digest bytes are paired big-endian, so bytes 0x1a and 0x2b give the hextet "1a2b".
            // Six pairs use the first twelve digest bytes.
            ushort hextet = (ushort)((digest[i * 2] << 8) | digest[i * 2 + 1]);
            // "x4" pads with zeros, so every hextet is exactly four lowercase digits and the
            // prefix stays fixed.
            fake.Append(':').Append(hextet.ToString("x4", System.Globalization.CultureInfo.InvariantCulture));
        }

        return fake.ToString();
    }

    /// <inheritdoc />
    public bool IsReservedForFiction(string candidate)
    {
        ArgumentException.ThrowIfNullOrEmpty(candidate);

        string[] segments = candidate.Split(':');
        // Only the full eight-group form passes here. A compressed "2001:db8::1" splits into fewer
        // segments and returns false.
        if (segments.Length != 8)
        {
            return false;
        }

        // The segment text is compared, not its value, so "db8" without the leading zero does not
        // match "0db8".
        return string.Equals(segments[0], "2001", StringComparison.OrdinalIgnoreCase)
            && string.Equals(segments[1], "0db8", StringComparison.OrdinalIgnoreCase);
    }
}
