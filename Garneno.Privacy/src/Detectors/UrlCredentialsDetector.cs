using System.Text.RegularExpressions;

namespace Garneno.Privacy.Detectors;

/// <summary>
/// Detects the <c>user:password</c> userinfo of a URL (<c>scheme://user:password@host</c>); the
/// userinfo is the credential token, the scheme and host stay as they are.
/// </summary>
public sealed class UrlCredentialsDetector : IDetector
{
    public TokenType Type => TokenType.UrlCredentials;

    public IEnumerable<TokenMatch> Detect(string content)
    {
        ArgumentNullException.ThrowIfNull(content);
        return DetectCore(content);
    }

    private static IEnumerable<TokenMatch> DetectCore(string content)
    {
        foreach (Match match in Roundtrip.UrlCredentialsPattern().Matches(content))
        {
            var creds = match.Groups["creds"];
            yield return new TokenMatch(TokenType.UrlCredentials, creds.Value, creds.Index, creds.Length, 0.95f);
        }
    }

    /// <summary>The password parts of the URL userinfos in one text, for recognisers that must not
    /// read a password as something else.</summary>
    internal sealed class PasswordSpans
    {
        private readonly List<(int Start, int End)> _spans = [];

        public PasswordSpans(string content)
        {
            // Only text with a scheme separator can hold one, so most texts skip the scan.
            if (!content.Contains("://", StringComparison.Ordinal)) return;
            foreach (Match match in Roundtrip.UrlCredentialsPattern().Matches(content))
            {
                var creds = match.Groups["creds"];
                var colon = creds.Value.IndexOf(':', StringComparison.Ordinal);
                _spans.Add((creds.Index + colon + 1, creds.Index + creds.Length));
            }
        }

        /// <summary>True when <paramref name="index"/> falls inside a URL password.</summary>
        public bool Contains(int index) => _spans.Exists(span => index >= span.Start && index < span.End);
    }
}
