/*
 * Mints a fake email address from a SHA-256 digest of the seed and the original, and recognises
 * addresses on the three reserved domains as fiction. Generate hands Mint and the one-character
 * perturbation to SelfCollisionGuard.EnsureNotIdentity.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Garneno.Privacy.Generators;

/// <summary>
/// A fake address <c>mail-&lt;6 hex&gt;@example.com|org|net</c>: the RFC 2606 domains the detector
/// treats as fiction.
/// </summary>
public sealed class EmailGenerator : IGenerator
{
    private static readonly string[] ReservedDomains = ["example.com", "example.org", "example.net"];

    public TokenType Type => TokenType.Email;

    public string Generate(string original, int seed)
    {
        ArgumentException.ThrowIfNullOrEmpty(original);
        return SelfCollisionGuard.EnsureNotIdentity(original, seed, Mint, PerturbCollidingFake);
    }

    /// <summary>Flips the low bit of the local part's last hex digit.</summary>
    internal static string PerturbCollidingFake(string fake)
    {
        var at = fake.IndexOf('@', StringComparison.Ordinal);
        // Only the character just before '@' changes, so the domain survives; Mint's output always
        // has an '@' right after six hex digits.
        return string.Concat(fake.AsSpan(0, at - 1), SelfCollisionGuard.FlipLowHexBit(fake[at - 1]).ToString(), fake.AsSpan(at));
    }

    private static string Mint(string original, int seed)
    {
        var digest = SHA256.HashData(Encoding.UTF8.GetBytes(string.Create(CultureInfo.InvariantCulture, $"{seed}|{original}")));
        // Digest byte 0 picks the domain, e.g. 7 % 3 = 1 gives example.org; bytes 1 to 3 become
        // the six hex digits of the local part.
        return string.Create(CultureInfo.InvariantCulture, $"mail-{Convert.ToHexStringLower(digest.AsSpan(1, 3))}@{ReservedDomains[digest[0] % ReservedDomains.Length]}");
    }

    /// <inheritdoc />
    public bool IsReservedForFiction(string candidate)
    {
        ArgumentException.ThrowIfNullOrEmpty(candidate);
        var at = candidate.LastIndexOf('@');
        return at >= 0 && ReservedDomains.Contains(candidate[(at + 1)..], StringComparer.OrdinalIgnoreCase);
    }
}
