using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Garneno.Privacy.Generators;

/// <summary>
/// A fake machine name <c>host-&lt;6 hex&gt;</c>, the same label the FQDN fictions end in; an
/// original written in capitals (<c>DESKTOP-7H2K9QF</c>) gets a capitalised fake.
/// </summary>
public sealed partial class HostnameGenerator : IGenerator
{
    public TokenType Type => TokenType.Hostname;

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
        var fake = "host-" + Convert.ToHexStringLower(digest.AsSpan(0, 3));
        return original.Any(char.IsAsciiLetterLower) ? fake : fake.ToUpperInvariant();
    }

    /// <inheritdoc />
    public bool IsReservedForFiction(string candidate)
    {
        ArgumentException.ThrowIfNullOrEmpty(candidate);
        return FictionHostRegex().IsMatch(candidate);
    }

    [GeneratedRegex(@"\Ahost-[0-9a-f]{6}\z", RegexOptions.ExplicitCapture | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex FictionHostRegex();
}
