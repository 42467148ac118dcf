using System.Text.RegularExpressions;
using Garneno.Privacy.Generators;

namespace Garneno.Privacy.Detectors;

/// <summary>
/// Detects Windows security identifiers that name a domain or machine (<c>S-1-5-21-…</c>).
/// Well-known SIDs such as <c>S-1-5-18</c> name no one and are left alone, and so is the
/// generator's <c>S-1-5-21-0-…</c> fiction.
/// </summary>
public sealed class WindowsSidDetector : IDetector
{
    public TokenType Type => TokenType.WindowsSid;

    public IEnumerable<TokenMatch> Detect(string content)
    {
        ArgumentNullException.ThrowIfNull(content);
        return DetectCore(content);
    }

    private static IEnumerable<TokenMatch> DetectCore(string content)
    {
        foreach (Match match in Roundtrip.WindowsSidPattern().Matches(content))
        {
            if (match.Value.StartsWith("S-1-5-21-", StringComparison.Ordinal) && !WindowsSidGenerator.IsFictionSid(match.Value))
                yield return new TokenMatch(TokenType.WindowsSid, match.Value, match.Index, match.Length, 0.95f);
        }
    }
}
