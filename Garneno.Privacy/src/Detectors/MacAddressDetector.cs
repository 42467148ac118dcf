using System.Text.RegularExpressions;

namespace Garneno.Privacy.Detectors;

/// <summary>
/// Detects 48-bit MAC addresses written as six colon- or hyphen-separated octets (one separator
/// throughout) or as Cisco's three dotted groups of four hex digits.
/// </summary>
public sealed partial class MacAddressDetector : IDetector
{
    public TokenType Type => TokenType.MacAddress;

    public IEnumerable<TokenMatch> Detect(string content)
    {
        ArgumentNullException.ThrowIfNull(content);
        return DetectCore(content);
    }

    private static IEnumerable<TokenMatch> DetectCore(string content)
    {
        foreach (Match match in MacRegex().Matches(content))
        {
            yield return new TokenMatch(TokenType.MacAddress, match.Value, match.Index, match.Length, 0.90f);
        }
    }

    [GeneratedRegex(@"(?<![\w:.-])(?:[0-9A-Fa-f]{2}(?<s>[:-])(?:[0-9A-Fa-f]{2}\k<s>){4}[0-9A-Fa-f]{2}|[0-9A-Fa-f]{4}\.[0-9A-Fa-f]{4}\.[0-9A-Fa-f]{4})(?![\w:-]|\.\w)", RegexOptions.CultureInvariant | RegexOptions.ExplicitCapture)]
    private static partial Regex MacRegex();
}
