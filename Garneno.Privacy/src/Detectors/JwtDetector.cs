using System.Text.RegularExpressions;

namespace Garneno.Privacy.Detectors;

/// <summary>
/// Detects JSON Web Tokens: three base64url segments whose first two open a JSON object
/// (<c>eyJ</c>). The signature segment may be empty, as in an unsigned token.
/// </summary>
public sealed partial class JwtDetector : IDetector
{
    public TokenType Type => TokenType.Jwt;

    public IEnumerable<TokenMatch> Detect(string content)
    {
        ArgumentNullException.ThrowIfNull(content);
        return DetectCore(content);
    }

    private static IEnumerable<TokenMatch> DetectCore(string content)
    {
        foreach (Match match in JwtRegex().Matches(content))
        {
            yield return new TokenMatch(TokenType.Jwt, match.Value, match.Index, match.Length, 0.97f);
        }
    }

    [GeneratedRegex(@"(?<![\w-])eyJ[A-Za-z0-9_-]{4,}\.eyJ[A-Za-z0-9_-]{4,}\.[A-Za-z0-9_-]*(?![\w-])", RegexOptions.CultureInvariant | RegexOptions.ExplicitCapture)]
    private static partial Regex JwtRegex();
}
