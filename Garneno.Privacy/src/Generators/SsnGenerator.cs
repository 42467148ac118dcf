using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Garneno.Privacy.Generators;

/// <summary>
/// Emits SSNs from <c>900-xx-xxxx</c>, which the SSA never issues — so a generated value cannot
/// collide with a real SSN.
/// </summary>
public sealed class SsnGenerator : IGenerator
{
    public TokenType Type => TokenType.Ssn;

    public string Generate(string original, int seed)
    {
        ArgumentException.ThrowIfNullOrEmpty(original);
        return SelfCollisionGuard.EnsureNotIdentity(original, seed, Mint, PerturbCollidingFake);
    }

    /// <summary>Fake-collision perturb: the last four digits (the serial) step forward, wrapping
    /// 9999 → 0001; the 900-series area and the separators are left as they are.</summary>
    internal static string PerturbCollidingFake(string fake)
    {
        // Despite its name, this reads the 4-digit serial at the end, not the area.
        var area = int.Parse(fake[^4..], NumberStyles.None, CultureInfo.InvariantCulture);
        // 9999 % 9999 + 1 = 1, so the serial wraps to 0001 and never becomes 0000; 0042 becomes
        // 0043.
        return string.Create(CultureInfo.InvariantCulture, $"{fake[..^4]}{area % 9999 + 1:D4}");
    }

    private static string Mint(string original, int seed)
    {
        var digest = SHA256.HashData(Encoding.UTF8.GetBytes(string.Create(CultureInfo.InvariantCulture, $"{seed}|{original}")));
        // For example, a byte of 237 gives 937; a single byte modulo 100 is slightly biased toward
        // low values.
        var area = 900 + digest[0] % 100; // 900-999: unissued by the SSA
        // Group falls in 01-99, never 00.
        var group = 1 + digest[1] % 99;
        // Serial falls in 0001-9999; 0x1234 = 4660 gives 4661.
        var serial = 1 + ((digest[2] << 8) + digest[3]) % 9999;
        var separator = InferSeparator(original);
        // The null char means no separator was found, so the nine digits are emitted without one.
        return separator != '\0'
            ? string.Create(CultureInfo.InvariantCulture, $"{area:D3}{separator}{group:D2}{separator}{serial:D4}")
            : string.Create(CultureInfo.InvariantCulture, $"{area:D3}{group:D2}{serial:D4}");
    }

    /// <inheritdoc />
    public bool IsReservedForFiction(string candidate)
    {
        ArgumentException.ThrowIfNullOrEmpty(candidate);

        // Every ASCII digit is collected, whatever separators sit between them; a value with more
        // or fewer than 9 digits is not reserved.
        var digits = new StringBuilder(capacity: 9);
        foreach (var character in candidate)
        {
            if (char.IsAsciiDigit(character)) digits.Append(character);
        }

        // Any area from 900 to 999 counts, matching the range Mint produces.
        return digits.Length == 9
            && int.TryParse(digits.ToString()[..3], NumberStyles.None, CultureInfo.InvariantCulture, out var area)
            && area >= 900;
    }

    /// <summary>Prefers the original's own separator (dash or space, whichever comes first) so the
    /// fake keeps the original's shape; no separator → digits only.</summary>
    private static char InferSeparator(string original)
    {
        foreach (var character in original)
        {
            if (character is '-' or ' ') return character;
        }

        return '\0';
    }
}
