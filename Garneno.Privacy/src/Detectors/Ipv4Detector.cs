using System.Text.RegularExpressions;

namespace Garneno.Privacy.Detectors;

/// <summary>
/// Detects dotted-quad IPv4 addresses. A trailing <c>:port</c> is matched with the address but not
/// reported: the port identifies no one, so only the address is tokenized.
/// </summary>
public sealed class Ipv4Detector : IDetector
{
    public TokenType Type => TokenType.Ipv4;

    public IEnumerable<TokenMatch> Detect(string content)
    {
        ArgumentNullException.ThrowIfNull(content);
        return DetectCore(content);
    }

    private static IEnumerable<TokenMatch> DetectCore(string content)
    {
        foreach (Match match in PatternCatalog.Ipv4Pattern().Matches(content))
        {
            // A dotted quad inside a longer dotted run ("1.2.3.4.5", an OID or a version) is not
            // an address.
            var end = match.Index + match.Length;
            if ((match.Index > 0 && content[match.Index - 1] == '.')
                || (end < content.Length - 1 && content[end] == '.' && char.IsAsciiDigit(content[end + 1])))
            {
                continue;
            }

            var colon = match.Value.IndexOf(':', StringComparison.Ordinal);
            var address = colon < 0 ? match.Value : match.Value[..colon];
            yield return new TokenMatch(TokenType.Ipv4, address, match.Index, address.Length, 0.90f);
        }
    }
}
