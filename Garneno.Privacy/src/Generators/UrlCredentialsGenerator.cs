using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Garneno.Privacy.Generators;

/// <summary>
/// Replaces credentials embedded in a URL userinfo with deterministic fiction:
/// <c>user&lt;4 hex&gt;:LvFict-&lt;8 hex&gt;</c>, derived from SHA-256(seed|original).
/// </summary>
public sealed class UrlCredentialsGenerator : IGenerator
{
    /// <summary>Fiction marker between the fake user and the fake password; its presence marks a
    /// value as generated.</summary>
    private const string FictionMarker = ":LvFict-";

    public TokenType Type => TokenType.UrlCredentials;

    public string Generate(string original, int seed)
    {
        ArgumentException.ThrowIfNullOrEmpty(original);
        return SelfCollisionGuard.EnsureNotIdentity(original, seed, Mint, PerturbCollidingFake);
    }

    /// <summary>Flips the last hex char of the password in place, case preserved.</summary>
    internal static string PerturbCollidingFake(string fake) =>
        string.Concat(fake.AsSpan(0, fake.Length - 1), SelfCollisionGuard.FlipLowHexBit(fake[^1]).ToString());

    private static string Mint(string original, int seed)
    {
        var digest = SHA256.HashData(Encoding.UTF8.GetBytes(string.Create(CultureInfo.InvariantCulture, $"{seed}|{original}")));
        // 2 bytes give 4 lowercase hex chars for the user; the next 4 bytes give 8 for the
        // password.
        var user = Convert.ToHexStringLower(digest.AsSpan(0, 2));
        var password = Convert.ToHexStringLower(digest.AsSpan(2, 4));
        // Both parts come from one digest, so the same seed and original always give the same
        // pair.
        return string.Create(CultureInfo.InvariantCulture, $"user{user}{FictionMarker}{password}");
    }

    /// <inheritdoc />
    public bool IsReservedForFiction(string candidate)
    {
        ArgumentException.ThrowIfNullOrEmpty(candidate);
        // Any candidate containing the marker counts as fiction, even when it is embedded in a
        // longer URL.
        return candidate.Contains(FictionMarker, StringComparison.Ordinal);
    }
}
