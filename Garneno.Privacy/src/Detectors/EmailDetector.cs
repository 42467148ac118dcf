using System.Text.RegularExpressions;

namespace Garneno.Privacy.Detectors;

/// <summary>
/// Detects email addresses via RFC-5322-pragmatic regex. The reserved domains
/// <c>example.com</c>, <c>example.org</c> and <c>example.net</c> (RFC 2606) are excluded as
/// fiction-by-construction.
/// </summary>
public sealed partial class EmailDetector : IDetector
{
    private static readonly string[] FictionDomains =
    [
        "example.com", "example.org", "example.net"
    ];

    public TokenType Type => TokenType.Email;

    public IEnumerable<TokenMatch> Detect(string content)
    {
        ArgumentNullException.ThrowIfNull(content);
        return DetectCore(content);
    }

    private static IEnumerable<TokenMatch> DetectCore(string content)
    {
        // An email-shaped run that starts inside a URL's userinfo password is a credential, not
        // an address, so it is skipped here.
        var credentialPasswords = new UrlCredentialsDetector.PasswordSpans(content);
        foreach (Match match in EmailRegex().Matches(content))
        {
            var value = match.Value;
            var at = value.IndexOf('@', StringComparison.Ordinal);
            if (at < 0)
            {
                continue;
            }

            var domain = value[(at + 1)..];
            // Only an exact domain match counts, so "mail.example.com" is still reported.
            if (IsFictionDomain(domain))
            {
                continue;
            }

            // Only the start of the match is tested against the URL password spans.
            if (credentialPasswords.Contains(match.Index))
            {
                continue;
            }

            yield return new TokenMatch(
                TokenType.Email,
                value,
                StartIndex: match.Index,
                Length: match.Length,
                Confidence: 0.92f);
        }
    }

    private static bool IsFictionDomain(string domain)
    {
        foreach (var fiction in FictionDomains)
        {
            if (string.Equals(domain, fiction, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    [GeneratedRegex(@"\b[A-Za-z0-9._%+\-]+@[A-Za-z0-9.\-]+\.[A-Za-z]{2,}\b", RegexOptions.CultureInvariant | RegexOptions.ExplicitCapture)]
    private static partial Regex EmailRegex();
}
