using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Garneno.Privacy.Generators;

/// <summary>
/// A fake MAC inside the RFC 7042 documentation block <c>00-00-5E-00-53-xx</c>, written with the
/// original's separator, grouping and letter case.
/// </summary>
public sealed class MacAddressGenerator : IGenerator
{
    private const string DocumentationPrefix = "00005e0053";

    public TokenType Type => TokenType.MacAddress;

    public string Generate(string original, int seed)
    {
        ArgumentException.ThrowIfNullOrEmpty(original);
        return SelfCollisionGuard.EnsureNotIdentity(original, seed, Mint, PerturbCollidingFake);
    }

    /// <summary>Flips the low bit of the last hex digit, case preserved.</summary>
    internal static string PerturbCollidingFake(string fake) => fake[..^1] + SelfCollisionGuard.FlipLowHexBit(fake[^1]);

    private static string Mint(string original, int seed)
    {
        var digest = SHA256.HashData(Encoding.UTF8.GetBytes(string.Create(CultureInfo.InvariantCulture, $"{seed}|{original}")));
        var hex = DocumentationPrefix + digest[0].ToString("x2", CultureInfo.InvariantCulture);
        if (original.Any(char.IsAsciiLetterUpper))
            hex = hex.ToUpperInvariant();

        // Cisco's dotted form groups four digits; the colon and hyphen forms group two.
        var dotted = original.Contains('.', StringComparison.Ordinal);
        var separator = dotted ? '.' : original.Contains('-', StringComparison.Ordinal) ? '-' : ':';
        return string.Join(separator, hex.Chunk(dotted ? 4 : 2).Select(group => new string(group)));
    }

    /// <inheritdoc />
    public bool IsReservedForFiction(string candidate)
    {
        ArgumentException.ThrowIfNullOrEmpty(candidate);
        var hex = string.Concat(candidate.Where(char.IsAsciiHexDigit));
        return hex.Length == 12 && hex.StartsWith(DocumentationPrefix, StringComparison.OrdinalIgnoreCase);
    }
}
