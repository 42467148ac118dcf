using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Garneno.Privacy.Generators;

/// <summary>
/// A fake birth date (1930–1999, day 1–28) written the way the original was: ISO
/// <c>YYYY-MM-DD</c> when it opens with the year, otherwise month, day and year with the
/// original's separators and the width of its month and day.
/// </summary>
public sealed class DateOfBirthGenerator : IGenerator
{
    public TokenType Type => TokenType.DateOfBirth;

    public string Generate(string original, int seed)
    {
        ArgumentException.ThrowIfNullOrEmpty(original);
        return SelfCollisionGuard.EnsureNotIdentity(original, seed, Mint, PerturbCollidingFake);
    }

    /// <summary>
    /// The collision fallback: the last digit (the year's in M/D/YYYY, the day's in ISO) moves to
    /// another in 1–8, which keeps both the 1930s–1990s year and the 01–28 day valid.
    /// </summary>
    internal static string PerturbCollidingFake(string fake)
    {
        var digit = fake[^1] - '0';
        return fake[..^1] + (char)('0' + (digit == 0 ? 1 : digit % 8 + 1));
    }

    private static string Mint(string original, int seed)
    {
        var digest = SHA256.HashData(Encoding.UTF8.GetBytes(string.Create(CultureInfo.InvariantCulture, $"{seed}|{original}")));
        var year = 1930 + digest[0] % 70;
        var month = 1 + digest[1] % 12;
        var day = 1 + digest[2] % 28;

        var groups = original.Split(['/', '-', '.', ' ']);
        var separators = original.Where(c => c is '/' or '-' or '.' or ' ').Append('-').Append('-').ToArray();
        if (groups[0].Length == 4)
            return string.Create(CultureInfo.InvariantCulture, $"{year:D4}{separators[0]}{month:D2}{separators[1]}{day:D2}");

        var monthText = month.ToString(groups[0].Length == 2 ? "D2" : "D1", CultureInfo.InvariantCulture);
        var dayText = day.ToString(groups.Length > 1 && groups[1].Length == 2 ? "D2" : "D1", CultureInfo.InvariantCulture);
        return string.Create(CultureInfo.InvariantCulture, $"{monthText}{separators[0]}{dayText}{separators[1]}{year:D4}");
    }

    /// <summary>No calendar date is set aside for fiction, so no candidate is reserved.</summary>
    public bool IsReservedForFiction(string candidate)
    {
        ArgumentException.ThrowIfNullOrEmpty(candidate);
        return false;
    }
}
