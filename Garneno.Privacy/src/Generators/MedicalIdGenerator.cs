/*
 * Builds a fake medical identifier that keeps the original's length and punctuation, turning its
 * letters and digits into a ZZ marker followed by digits taken from a SHA-256 digest of seed and
 * original. Generate passes Mint and a digit-stepping fallback to
 * SelfCollisionGuard.EnsureNotIdentity, and IsReservedForFiction accepts that marker-plus-digits
 * shape.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Garneno.Privacy.Generators;

/// <summary>
/// A fake medical identifier of the original's length and punctuation: its first two letters or
/// digits become <c>ZZ</c>, the rest hash-derived digits.
/// </summary>
public sealed class MedicalIdGenerator : IGenerator
{
    private const string FictionMarker = "ZZ";

    public TokenType Type => TokenType.MedicalId;

    public string Generate(string original, int seed)
    {
        ArgumentException.ThrowIfNullOrEmpty(original);
        return SelfCollisionGuard.EnsureNotIdentity(original, seed, Mint, PerturbCollidingFake);
    }

    /// <summary>The collision fallback: the last digit steps forward, wrapping 9 → 0.</summary>
    internal static string PerturbCollidingFake(string fake)
    {
        var last = fake.AsSpan().LastIndexOfAnyInRange('0', '9');
        // With no digit at all, as in a fake of just Z or ZZ, a 0 is appended; otherwise the last
        // digit steps, so ZZ-129 becomes ZZ-120.
        return last < 0 ? fake + "0" : string.Concat(fake.AsSpan(0, last), ((fake[last] - '0' + 1) % 10).ToString(CultureInfo.InvariantCulture), fake.AsSpan(last + 1));
    }

    private static string Mint(string original, int seed)
    {
        var digest = SHA256.HashData(Encoding.UTF8.GetBytes(string.Create(CultureInfo.InvariantCulture, $"{seed}|{original}")));
        var fake = new StringBuilder(original.Length);
        var position = 0;
        foreach (var c in original)
        {
            if (!char.IsAsciiLetterOrDigit(c))
            {
                fake.Append(c);
                continue;
            }

            // Position counts only letters and digits, so punctuation never uses up the marker:
            // AB-123 becomes ZZ- followed by digest bytes 2, 3 and 4, each mod 10.
            fake.Append(position < FictionMarker.Length ? FictionMarker[position] : (char)('0' + digest[position % digest.Length] % 10));
            position++;
        }

        return fake.ToString();
    }

    /// <inheritdoc />
    public bool IsReservedForFiction(string candidate)
    {
        ArgumentException.ThrowIfNullOrEmpty(candidate);
        var alphanumerics = string.Concat(candidate.Where(char.IsAsciiLetterOrDigit));
        // Punctuation is ignored but case is not: ZZ-120 and ZZ120 match, zz120 does not.
        return alphanumerics.StartsWith(FictionMarker, StringComparison.Ordinal) && alphanumerics[FictionMarker.Length..].All(char.IsAsciiDigit);
    }
}
