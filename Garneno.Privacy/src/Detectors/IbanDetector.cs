using System.Text.RegularExpressions;

namespace Garneno.Privacy.Detectors;

/// <summary>
/// Detects IBANs, compact or in the printed groups of four, that pass the ISO 13616 mod-97 check.
/// </summary>
public sealed class IbanDetector : IDetector
{
    public TokenType Type => TokenType.Iban;

    public IEnumerable<TokenMatch> Detect(string content)
    {
        ArgumentNullException.ThrowIfNull(content);
        return DetectCore(content);
    }

    private static IEnumerable<TokenMatch> DetectCore(string content)
    {
        var reportedEnd = -1;
        var matches = PatternCatalog.IbanSpacedRegex().Matches(content).Concat(PatternCatalog.IbanCompactRegex().Matches(content))
            .OrderBy(m => m.Index).ThenByDescending(m => m.Length);
        foreach (Match match in matches)
        {
            // The compact pattern also finds the first group of a spaced IBAN already reported.
            if (match.Index < reportedEnd || !HasValidChecksum(match.Value.Replace(" ", string.Empty, StringComparison.Ordinal)))
            {
                continue;
            }

            reportedEnd = match.Index + match.Length;
            yield return new TokenMatch(TokenType.Iban, match.Value, match.Index, match.Length, 0.95f);
        }
    }

    /// <summary>ISO 13616: the first four characters moved to the end, letters as 10–35, mod 97 is 1.</summary>
    public static bool HasValidChecksum(string iban)
    {
        var remainder = 0;
        foreach (var c in iban[4..] + iban[..4])
        {
            var value = char.IsAsciiDigit(c) ? c - '0' : char.IsAsciiLetter(c) ? char.ToUpperInvariant(c) - 'A' + 10 : -1;
            if (value < 0) return false;
            remainder = (value < 10 ? remainder * 10 + value : remainder * 100 + value) % 97;
        }

        return remainder == 1;
    }
}
