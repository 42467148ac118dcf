using System.Text.RegularExpressions;

namespace Garneno.Privacy.Detectors;

/// <summary>
/// Detects single-label machine names. A DHCP record's <c>host=</c> field is taken as it stands;
/// elsewhere a label counts only when it is shaped like a machine name: it starts with a letter,
/// holds at least two letters and a digit, and either ends in a zero-padded number (<c>srv01</c>)
/// or carries a hyphenated part that mixes letters and digits or is a zero-padded number
/// (<c>DESKTOP-7H2K9QF</c>, <c>web-03</c>), and it is no longer than a NetBIOS name's 15
/// characters. Plain numbers keep <c>Win64</c>, <c>sha256</c>, <c>KB5034441</c> or
/// <c>CVE-2021-44228</c> readable. Labels of a dotted name are left to <see cref="FqdnDetector"/>.
/// </summary>
public sealed class HostnameDetector : IDetector
{
    public TokenType Type => TokenType.Hostname;

    public IEnumerable<TokenMatch> Detect(string content)
    {
        ArgumentNullException.ThrowIfNull(content);
        return DetectCore(content);
    }

    private static IEnumerable<TokenMatch> DetectCore(string content)
    {
        var named = new HashSet<int>();
        foreach (Match match in PatternCatalog.DhcpHostNamePattern().Matches(content))
        {
            var name = match.Groups["name"];
            named.Add(name.Index);
            yield return new TokenMatch(TokenType.Hostname, name.Value, name.Index, name.Length, 0.90f);
        }

        foreach (Match match in PatternCatalog.HostnamePattern().Matches(content))
        {
            var end = match.Index + match.Length;
            // A label glued to a dot, '@', ':' or '=' belongs to a longer name, an address or a key.
            if (named.Contains(match.Index)
                || (match.Index > 0 && content[match.Index - 1] is '.' or '@' or '-')
                || (end < content.Length && content[end] is '.' or '@' or ':' or '=' or '-')
                || !LooksLikeHostName(match.Value))
            {
                continue;
            }

            yield return new TokenMatch(TokenType.Hostname, match.Value, match.Index, match.Length, 0.60f);
        }
    }

    private const int MaxNetBiosNameLength = 15;

    private static bool LooksLikeHostName(string name)
    {
        if (name.Length > MaxNetBiosNameLength) return false;
        var letters = 0;
        foreach (var c in name)
        {
            if (char.IsAsciiLetter(c)) letters++;
        }

        // All hex digits ("deadbeef01") reads as a hash fragment, not a name.
        if (!char.IsAsciiLetter(name[0]) || letters < 2 || !name.AsSpan().ContainsAnyInRange('0', '9')
            || !name.AsSpan().ContainsAnyExcept("0123456789abcdefABCDEF-"))
        {
            return false;
        }

        var parts = name.Split('-');
        if (parts.Length > 1)
        {
            for (var i = 1; i < parts.Length; i++)
            {
                var part = parts[i].AsSpan();
                if (part.Length >= 2 && part.ContainsAnyInRange('0', '9') && (part.ContainsAnyExceptInRange('0', '9') || part[0] == '0'))
                    return true;
            }

            return false;
        }

        var number = name.AsSpan(name.AsSpan().TrimEnd("0123456789").Length);
        return number.Length >= 2 && number[0] == '0';
    }
}
