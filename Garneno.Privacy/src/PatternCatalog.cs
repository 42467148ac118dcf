/*
 * Provides source-generated regular expressions that find domain names, IPv4 and full-form IPv6
 * addresses, IBANs, hostnames, 0x-prefixed hex values and DHCP host names in text. The patterns
 * share no state and need no call order.
 */
using System.Text.RegularExpressions;

namespace Garneno.Privacy;

public static partial class PatternCatalog
{
    /// <summary>
    /// Matches at least two dot-joined labels, each up to 63 characters, and does not start inside
    /// a word or after a dot. The empty glued group succeeds when a word character follows,
    /// possibly after hyphens.
    /// </summary>
    [GeneratedRegex(@"(?=[a-zA-Z0-9_])(?:(?<![\w.])(?<![\w.]-+)|(?<=_)(?=[a-zA-Z0-9]))(?>(?:[a-zA-Z0-9](?:[a-zA-Z0-9-]{0,61}[a-zA-Z0-9])?|_(?:[a-zA-Z0-9_-]{0,62}[a-zA-Z0-9_])?)(?:\.(?:[a-zA-Z0-9](?:[a-zA-Z0-9-]{0,61}[a-zA-Z0-9])?|_(?:[a-zA-Z0-9_-]{0,62}[a-zA-Z0-9_])?))+)(?<glued>(?=-*\w))?",
        RegexOptions.ExplicitCapture | RegexOptions.CultureInvariant)]
    public static partial Regex DomainNameRegex();

    /// <summary>
    /// Accepts only a whole string like sub-0a1b2c.host-3d4e5f.example.org.
    /// </summary>
    [GeneratedRegex(@"\A(?:sub-[0-9a-f]{6}\.)*host-[0-9a-f]{6}\.example\.(?:com|org|net)\z",
        RegexOptions.ExplicitCapture | RegexOptions.CultureInvariant | RegexOptions.NonBacktracking)]
    public static partial Regex StandInHostPattern();

    /// <summary>
    /// Each octet is limited to 0–255; an optional colon with one to five digits follows.
    /// </summary>
    [GeneratedRegex(@"\b(?:(?:25[0-5]|2[0-4]\d|[01]?\d?\d)\.){3}(?:25[0-5]|2[0-4]\d|[01]?\d?\d)(?::\d{1,5})?\b",
        RegexOptions.ExplicitCapture | RegexOptions.CultureInvariant | RegexOptions.NonBacktracking)]
    public static partial Regex Ipv4Pattern();

    /// <summary>
    /// Only the eight-group form matches; neighbouring colons or word characters block a match.
    /// </summary>
    [GeneratedRegex(@"(?<![\w:])(?:[0-9a-fA-F]{1,4}:){7}[0-9a-fA-F]{1,4}(?![\w:])",
        RegexOptions.ExplicitCapture | RegexOptions.CultureInvariant)]
    public static partial Regex Ipv6FullFormPattern();

    [GeneratedRegex(@"\A0[xX][0-9a-fA-F]+\z",
        RegexOptions.ExplicitCapture | RegexOptions.CultureInvariant | RegexOptions.NonBacktracking)]
    public static partial Regex PrefixedHexPattern();

    /// <summary>
    /// Two letters, two digits, then 10–30 letters or digits.
    /// </summary>
    [GeneratedRegex(@"\b[A-Z]{2}\d{2}[A-Za-z0-9]{10,30}\b",
        RegexOptions.ExplicitCapture | RegexOptions.CultureInvariant | RegexOptions.NonBacktracking)]
    public static partial Regex IbanCompactRegex();

    [GeneratedRegex(@"\b[A-Z]{2}\d{2}(?: [A-Za-z0-9]{4}){2,7}(?: [A-Za-z0-9]{1,3})?\b",
        RegexOptions.ExplicitCapture | RegexOptions.CultureInvariant | RegexOptions.NonBacktracking)]
    public static partial Regex IbanSpacedRegex();

    [GeneratedRegex(@"\b[a-zA-Z0-9][a-zA-Z0-9-]{1,28}[a-zA-Z0-9]\b",
        RegexOptions.ExplicitCapture | RegexOptions.CultureInvariant | RegexOptions.NonBacktracking)]
    public static partial Regex HostnamePattern();

    /// <summary>
    /// The name stops at whitespace or a bracket; matches taking over one second throw
    /// RegexMatchTimeoutException.
    /// </summary>
    [GeneratedRegex(@"\[dhcp:[A-Z0-9]+ host=(?<name>[^\s\[\]]+)",
        RegexOptions.ExplicitCapture | RegexOptions.CultureInvariant, matchTimeoutMilliseconds: 1000)]
    public static partial Regex DhcpHostNamePattern();
}
