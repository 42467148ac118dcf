/*
 * Finds runs of 13 to 19 digits, optionally split by single spaces or hyphens, and strips each run
 * to bare digits. A run is reported when it passes the Luhn checksum and does not start with an
 * excluded prefix. The reported span covers the text as written, separators included.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace Garneno.Privacy.Detectors;

/// <summary>
/// Detects 13–19 digit payment card numbers that pass the Luhn checksum. Card BINs reserved
/// for fiction/docs (4111… etc.) are also excluded.
/// </summary>
public sealed partial class CreditCardDetector : IDetector
{
    public TokenType Type => TokenType.CreditCard;

    public IEnumerable<TokenMatch> Detect(string content)
    {
        ArgumentNullException.ThrowIfNull(content);
        return DetectCore(content);
    }

    private static IEnumerable<TokenMatch> DetectCore(string content)
    {
        foreach (Match match in CardRegex().Matches(content))
        {
            var digits = DigitsOnly(match.Value);
            // \d also matches non-ASCII decimal digits, which DigitsOnly drops, so the stripped
            // count can fall below 13 here.
            if (digits.Length is < 13 or > 19)
            {
                continue;
            }

            // The prefix test looks only at the leading digits, so any number starting with them
            // is skipped whatever follows.
            if (!PassesLuhn(digits) || IsKnownTestPrefix(digits))
            {
                continue;
            }

            yield return new TokenMatch(
                TokenType.CreditCard,
                match.Value,
                StartIndex: match.Index,
                Length: match.Length,
                Confidence: 0.95f);
        }
    }

    /// <summary>Standard Luhn (mod 10) checksum over a digit string.</summary>
    public static bool PassesLuhn(string digits)
    {
        var sum = 0;
        var doubleIt = false;
        for (var i = digits.Length - 1; i >= 0; i--)
        {
            // This expects ASCII digits only. For example, with "59" the 9 is added as is, then
            // the 5 doubles to 10, minus 9 gives 1, and the sum 10 passes. An empty string sums to
            // 0 and also passes.
            var d = digits[i] - '0';
            if (doubleIt)
            {
                d *= 2;
                if (d > 9)
                {
                    d -= 9;
                }
            }

            sum += d;
            doubleIt = !doubleIt;
        }

        return sum % 10 == 0;
    }

    private static bool IsKnownTestPrefix(string digits)
        => digits.StartsWith("4111", StringComparison.Ordinal)
            || digits.StartsWith("5500", StringComparison.Ordinal)
            || digits.StartsWith("370000", StringComparison.Ordinal)
            || digits.StartsWith("6011", StringComparison.Ordinal);

    private static string DigitsOnly(string input)
    {
        var sb = new StringBuilder(input.Length);
        foreach (var c in input)
        {
            if (char.IsAsciiDigit(c))
            {
                sb.Append(c);
            }
        }

        return sb.ToString();
    }

    [GeneratedRegex(@"\b(?:\d[ -]?){12,18}\d\b", RegexOptions.CultureInvariant | RegexOptions.ExplicitCapture)]
    private static partial Regex CardRegex();
}
