using System.Text.RegularExpressions;
using Garneno.Privacy.Generators;

namespace Garneno.Privacy.Detectors;

/// <summary>
/// Detects account names where the text names them as such: a labelled assignment
/// (<c>user=jdoe</c>, <c>AccountName: "j doe"</c>) or a <c>DOMAIN\user</c> pair. The generator's
/// own <c>user-n</c> fictions are reserved and never reported.
/// </summary>
public sealed class UsernameDetector : IDetector
{
    public TokenType Type => TokenType.Username;

    public IEnumerable<TokenMatch> Detect(string content)
    {
        ArgumentNullException.ThrowIfNull(content);
        return DetectCore(content);
    }

    private static IEnumerable<TokenMatch> DetectCore(string content)
    {
        foreach (Match match in Roundtrip.UsernameAssignmentPattern().Matches(content))
        {
            var user = match.Groups["u"];
            // A quoted value is reported without its quotes.
            var (start, length) = user.Value.StartsWith('"') ? (user.Index + 1, user.Length - 2) : (user.Index, user.Length);
            var value = content.Substring(start, length);
            if (value.Length > 0 && !UsernameGenerator.IsFictionUsername(value))
                yield return new TokenMatch(TokenType.Username, value, start, length, 0.85f);
        }

        foreach (Match match in Roundtrip.DomainUserPattern().Matches(content))
        {
            if (!UsernameGenerator.IsFictionUsername(match.Value))
                yield return new TokenMatch(TokenType.Username, match.Value, match.Index, match.Length, 0.80f);
        }
    }
}
