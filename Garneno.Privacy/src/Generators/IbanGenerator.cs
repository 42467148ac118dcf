using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Garneno.Privacy.Detectors;

namespace Garneno.Privacy.Generators;

/// <summary>
/// A checksum-valid fake IBAN: the original's country and length, a <c>0000</c> bank code no
/// bank uses, and hash-derived account digits. A spaced original gets the printed groups of four.
/// </summary>
public sealed class IbanGenerator : IGenerator
{
    private const string FictionBank = "0000";

    public TokenType Type => TokenType.Iban;

    public string Generate(string original, int seed)
    {
        ArgumentException.ThrowIfNullOrEmpty(original);
        return SelfCollisionGuard.EnsureNotIdentity(original, seed, Mint, PerturbCollidingFake);
    }

    /// <summary>The collision fallback: the last account digit steps forward and the check digits
    /// are recomputed.</summary>
    internal static string PerturbCollidingFake(string fake)
    {
        var compact = Compact(fake);
        var bban = compact[4..^1] + (char)('0' + (compact[^1] - '0' + 1) % 10);
        return Compose(compact[..2], bban, fake.Contains(' ', StringComparison.Ordinal));
    }

    private static string Mint(string original, int seed)
    {
        var digest = SHA256.HashData(Encoding.UTF8.GetBytes(string.Create(CultureInfo.InvariantCulture, $"{seed}|{original}")));
        var compact = Compact(original);
        var bban = new StringBuilder(FictionBank);
        for (var i = 0; bban.Length < Math.Max(compact.Length - 4, FictionBank.Length + 6); i++)
        {
            bban.Append((char)('0' + digest[i % digest.Length] % 10));
        }

        return Compose(compact[..2].ToUpperInvariant(), bban.ToString(), original.Contains(' ', StringComparison.Ordinal));
    }

    private static string Compose(string country, string bban, bool spaced)
    {
        // ISO 13616: check digits are 98 minus the remainder of the IBAN with "00" in their place.
        for (var check = 2; check <= 98; check++)
        {
            var compact = string.Create(CultureInfo.InvariantCulture, $"{country}{check:D2}{bban}");
            if (IbanDetector.HasValidChecksum(compact))
                return spaced ? string.Join(' ', compact.Chunk(4).Select(group => new string(group))) : compact;
        }

        throw new InvalidOperationException("Every IBAN body has check digits.");
    }

    private static string Compact(string value) => value.Replace(" ", string.Empty, StringComparison.Ordinal);

    /// <inheritdoc />
    public bool IsReservedForFiction(string candidate)
    {
        ArgumentException.ThrowIfNullOrEmpty(candidate);
        var compact = Compact(candidate);
        return compact.Length > 8 && compact[4..8] == FictionBank && IbanDetector.HasValidChecksum(compact);
    }
}
