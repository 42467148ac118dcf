using System.Text.RegularExpressions;

namespace Garneno.Privacy.Detectors;

/// <summary>
/// Detects telephone numbers: North American numbers written with separators or parentheses
/// (<c>(415) 555-2671</c>, <c>415.555.2671</c>, optionally behind a <c>+1</c> country code) and
/// E.164 numbers behind a <c>+</c>. Bare ten-digit runs are left alone; in logs they are far more
/// often epoch seconds or counters than phone numbers.
/// </summary>
public sealed partial class PhoneDetector : IDetector
{
    public TokenType Type => TokenType.Phone;

    public IEnumerable<TokenMatch> Detect(string content)
    {
        ArgumentNullException.ThrowIfNull(content);
        return DetectCore(content);
    }

    private static IEnumerable<TokenMatch> DetectCore(string content)
    {
        foreach (Match match in PhoneRegex().Matches(content))
        {
            yield return new TokenMatch(TokenType.Phone, match.Value, match.Index, match.Length, 0.80f);
        }
    }

    [GeneratedRegex(@"(?<![\w+.-])(?:(?:\+\d{1,3}[ .-]?)?(?:\(\d{3}\)[ ]?|\d{3}[ .-])\d{3}[ .-]\d{4}|\+[1-9]\d{9,14})(?![\w-]|\.\d)", RegexOptions.CultureInvariant | RegexOptions.ExplicitCapture)]
    private static partial Regex PhoneRegex();
}
