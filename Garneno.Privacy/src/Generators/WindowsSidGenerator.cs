using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Garneno.Privacy.Generators;

/// <summary>
/// Replaces SID values with deterministic fiction of the shape <c>S-1-5-21-0-{a}-{b}-{rid}</c>:
/// two hash-derived subauthorities after the <c>S-1-5-21-0-</c> prefix, and a RID that is kept from
/// the original for domain-account SIDs and hash-derived otherwise. <see cref="IsFictionSid"/> and
/// the detector's fiction reservation recognize that shape.
/// </summary>
public sealed class WindowsSidGenerator : IGenerator
{
    public TokenType Type => TokenType.WindowsSid;

    public string Generate(string original, int seed)
    {
        ArgumentException.ThrowIfNullOrEmpty(original);
        return SelfCollisionGuard.EnsureNotIdentity(original, seed, Mint, PerturbCollidingFake);
    }

    /// <summary>Domain-account SIDs (8 fields, <c>S-1-5-21-…</c>) keep their RID verbatim, from the
    /// last <c>-</c> to the end. Other shapes → default range.</summary>
    public Range VerbatimRange(string original)
    {
        ArgumentNullException.ThrowIfNull(original);
        // Split on '-' gives 8 parts for S-1-5-21-x-y-z-rid.
        return IsDomainAccountShape(original.Split('-'))
            ? Range.StartAt(original.LastIndexOf('-'))
            : default;
    }

    /// <summary>Fake-collision perturb: bumps the second generated subauthority (field 6) by one;
    /// the result keeps the fiction shape and its RID.</summary>
    internal static string PerturbCollidingFake(string fake)
    {
        var parts = fake.Split('-');
        // Field 6 is the second generated subauthority, b. The local is named rid, but the actual
        // RID is in field 7 and stays unchanged.
        var rid = uint.Parse(parts[6], NumberStyles.None, CultureInfo.InvariantCulture);
        // uint.MaxValue + 1 wraps to 0 in an unchecked context; it stays all digits, so
        // IsFictionSid still accepts it.
        parts[6] = (rid + 1).ToString(CultureInfo.InvariantCulture);
        return string.Join('-', parts);
    }

    private static string Mint(string original, int seed)
    {
        // Domain-account SIDs keep their RID; the digest covers everything before it.
        var parts = original.Split('-');
        var preserveDomain = IsDomainAccountShape(parts);
        // Everything before the last '-' is hashed, so the same domain with a different RID still
        // yields the same a and b.
        var foundation = preserveDomain ? original[..original.LastIndexOf('-')] : original;
        // The "sid" tag separates this digest from those of other generators that get the same
        // seed and text.
        var digest = SHA256.HashData(Encoding.UTF8.GetBytes(string.Create(CultureInfo.InvariantCulture, $"{seed}|sid|{foundation}")));
        var a = BitConverter.ToUInt32(digest, 0);
        var b = BitConverter.ToUInt32(digest, 4);
        var rid = preserveDomain
            ? parts[7]
            : BitConverter.ToUInt32(digest, 8).ToString(CultureInfo.InvariantCulture);
        return string.Create(CultureInfo.InvariantCulture, $"S-1-5-21-0-{a}-{b}-{rid}");
    }

    private static bool IsDomainAccountShape(string[] parts) =>
        parts.Length == 8 && string.Equals(parts[2], "5", StringComparison.Ordinal)
            && string.Equals(parts[3], "21", StringComparison.Ordinal);

    /// <inheritdoc />
    public bool IsReservedForFiction(string candidate)
    {
        ArgumentException.ThrowIfNullOrEmpty(candidate);
        return IsFictionSid(candidate);
    }

    /// <summary>True iff <paramref name="candidate"/> is exactly the fiction SID shape: the
    /// <c>S-1-5-21-0-</c> prefix followed by exactly three all-digit fields of 1–10 digits each
    /// (the fields are <see cref="uint"/>-derived).</summary>
    public static bool IsFictionSid(string candidate)
    {
        ArgumentNullException.ThrowIfNull(candidate);

        const string prefix = "S-1-5-21-0-";
        if (!candidate.StartsWith(prefix, StringComparison.Ordinal)) return false;

        var fields = candidate[prefix.Length..].Split('-');
        // Prefix followed by a-b-rid; any extra or missing field fails.
        if (fields.Length != 3) return false;

        foreach (var field in fields)
        {
            if (field.Length == 0 || field.Length > 10) return false; // uint.MaxValue = 4294967295 (10 digits)
            foreach (var character in field)
            {
                if (!char.IsAsciiDigit(character)) return false;
            }
        }

        return true;
    }
}
