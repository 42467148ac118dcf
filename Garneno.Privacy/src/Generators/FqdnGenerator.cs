using System.Diagnostics;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Garneno.Privacy.Generators;

/// <summary>
/// Mints an obviously-fictional FQDN inside RFC 2606's reserved-for-documentation TLDs.
/// Original FQDN's label count is preserved (with a floor of one label above the reserved
/// domain so a host can never collapse to a bare TLD); every label before the TLD is
/// replaced by a short hex digest label derived from SHA-256(seed|original). The TLD itself
/// is drawn from a fixed fiction list — <c>example.com</c> / <c>example.org</c> /
/// <c>example.net</c> — and <see cref="IsReservedForFiction"/> recognises them by suffix.
/// Per <c>prd.md#4.2.29.5</c>.
/// </summary>
public sealed class FqdnGenerator : IGenerator
{
    static readonly string[] ReservedTlds = ["example.com", "example.org", "example.net"];

    public TokenType Type => TokenType.Fqdn;

    public string Generate(string original, int seed)
    {
        ArgumentException.ThrowIfNullOrEmpty(original);
        return SelfCollisionGuard.EnsureNotIdentity(original, seed, Mint, PerturbCollidingFake);
    }

    // A colliding fake ends in a reserved-fiction TLD while `original` cannot — perturb the
    // TLD itself, a single digit could not cross a multi-segment `example.net`/`example.org`
    // original. See `prd.md#4.2.29.8`.
    internal static string PerturbCollidingFake(string fake)
    {
        foreach (var tld in ReservedTlds)
        {
            if (fake.EndsWith(tld, StringComparison.Ordinal))
                return fake[..^tld.Length] + ReservedTlds[(Array.IndexOf(ReservedTlds, tld) + 1) % ReservedTlds.Length];
        }

        throw new UnreachableException("A colliding FQDN fake must end with a reserved-fiction TLD.");
    }

    static string Mint(string original, int seed)
    {
        // Hash input is seed-prefixed so different seeds yield different fakes.
        var hashInput = Encoding.UTF8.GetBytes(
            string.Create(CultureInfo.InvariantCulture, $"{seed}|{original}"));
        var hash = SHA256.HashData(hashInput);

        // Preserve label count: the parser's contract is "no synthetic intermediate labels".
        var originalLabelCount = original.Split('.').Length;

        // Byte 0 picks the TLD, and label offsets start at 1, so the TLD choice draws on bytes
        // that no label uses.
        var tldIndex = hash[0] % ReservedTlds.Length;
        var tld = ReservedTlds[tldIndex];

        // Number of prefix labels = original - 1 (the TLD slot) - 1 (the registered-name slot)
        // = originalLabelCount - 2, with a floor of 1 so a two-label `original` still mints a
        // host above the bare TLD.
        var prefixCount = Math.Max(1, originalLabelCount - 2);

        var sb = new StringBuilder(64);
        for (var i = 0; i < prefixCount; i++)
        {
            // Each label reads the 3 bytes from i*3+1, so labels do not share bytes until the
            // 32-byte hash wraps. Only the last prefix, the one next to the TLD, gets the "host"
            // prefix.
            var label = BuildLabel(hash, offset: i * 3 + 1, prefix: i == prefixCount - 1 ? "host" : "sub");
            sb.Append(label).Append('.');
        }

        sb.Append(tld);
        return sb.ToString();
    }

    /// <summary>
    /// Recognises a fake FQDN as fictional when its trailing TLD is one of the
    /// RFC 2606 reserved-for-documentation labels. The replace pass uses this to decide
    /// whether to preserve a fake form as-is or run a second-order SHA-256 pass per
    /// <c>prd.md#4.2.29.7</c>. The check is suffix-anchored on the label boundary so
    /// <c>evil.example.com.attacker.com</c> is treated as non-fictional.
    /// </summary>
    public bool IsReservedForFiction(string candidate)
    {
        ArgumentException.ThrowIfNullOrEmpty(candidate);
        foreach (var tld in ReservedTlds)
        {
            // The leading dot anchors the match on a label boundary, so "myexample.com" does not
            // match. Case is ignored here, while the perturb step matches case exactly because
            // minted fakes are lowercase.
            if (candidate.EndsWith("." + tld, StringComparison.OrdinalIgnoreCase)
                || string.Equals(candidate, tld, StringComparison.OrdinalIgnoreCase))
                return true;
        }

        return false;
    }

    static string BuildLabel(byte[] hash, int offset, string prefix)
    {
        // Pull two hex bytes and a decimal byte out of the SHA-256 output at deterministic
        // offsets so the same (seed, original) always yields the same label per part of
        // §4.2.29.3 step 4.
        var a = offset % hash.Length;
        var b = (offset + 1) % hash.Length;
        var c = (offset + 2) % hash.Length;

        var hex = string.Create(CultureInfo.InvariantCulture,
            $"{hash[a]:x2}{hash[b]:x2}{hash[c] % 100:D2}");
        return $"{prefix}-{hex}";
    }
}
