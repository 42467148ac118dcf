using System.Globalization;

namespace Garneno.Privacy.Detectors;

/// <summary>
/// Detects US Social Security numbers in the issued ranges: area 001–899 except 666, group 01–99,
/// serial 0001–9999. The 900 series is never issued, which is where the generator's fakes live.
/// A bare nine-digit run counts only with an SSN keyword on its line.
/// </summary>
public sealed class SsnDetector : IDetector
{
    private static readonly string[] SsnKeywords = ["ssn", "social security", "social_security"];

    public TokenType Type => TokenType.Ssn;

    public IEnumerable<TokenMatch> Detect(string content)
    {
        ArgumentNullException.ThrowIfNull(content);
        return DetectCore(content);
    }

    private static IEnumerable<TokenMatch> DetectCore(string content)
    {
        foreach (System.Text.RegularExpressions.Match match in Roundtrip.SocialSecurityNumberPattern().Matches(content))
        {
            var value = match.Value;
            var digits = string.Concat(value.Where(char.IsAsciiDigit));
            if (!IsIssuable(digits))
            {
                continue;
            }

            if (digits.Length == value.Length && !SecretHeuristics.ContainsKeyword(LineAround(content, match.Index), SsnKeywords))
            {
                continue;
            }

            yield return new TokenMatch(TokenType.Ssn, value, match.Index, match.Length, 0.85f);
        }
    }

    private static bool IsIssuable(string digits)
    {
        var area = int.Parse(digits.AsSpan(0, 3), NumberStyles.None, CultureInfo.InvariantCulture);
        return area is > 0 and < 900 and not 666
            && digits.AsSpan(3, 2) is not "00"
            && digits.AsSpan(5, 4) is not "0000";
    }

    private static string LineAround(string content, int index)
    {
        var start = content.LastIndexOf('\n', index) + 1;
        var end = content.IndexOf('\n', index);
        return content[start..(end < 0 ? content.Length : end)];
    }
}
