using System.Text.RegularExpressions;

namespace Garneno.Core.Parsing;

// Grammar recognition for the Cisco ISE syslog format. Every expression is
// anchored and linear-time (NonBacktracking): the header regex gates the
// whole reader.
public sealed partial class CiscoIseSyslogParser
{
    /// <summary>
    /// One record message occupies one physical line (segments of a long
    /// record likewise each occupy a line). Named groups: optional
    /// &lt;pri&gt;, month/day/time, delivery node, category, 6-15 digit
    /// message id, total, segment, optional payload.
    /// </summary>
    [GeneratedRegex(
        @"^(?:<\d{1,3}>)?(?:Jan|Feb|Mar|Apr|May|Jun|Jul|Aug|Sep|Oct|Nov|Dec) {1,2}\d{1,2} \d{2}:\d{2}:\d{2} (?<node>\S+) (?<cat>CISE_[A-Za-z_]+) (?<id>\d{6,15}) (?<total>\d{1,4}) (?<seg>\d{1,4})(?: (?<payload>.*))?$",
        RegexOptions.ExplicitCapture | RegexOptions.CultureInvariant | RegexOptions.NonBacktracking)]
    private static partial Regex HeaderRegex();

    /// <summary>
    /// Structured payload: a timestamp, a serial, a message code of up to
    /// six digits, a severity word, and the attribute stream.
    /// </summary>
    [GeneratedRegex(
        @"^(?<ts>\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2}(?:\.\d{1,9})?(?: [+-]\d{2}:\d{2})?) (?<serial>\d{1,15}) (?<code>\d{1,6}) (?<sev>[A-Za-z]{3,12}) (?<rest>.*)$",
        RegexOptions.ExplicitCapture | RegexOptions.CultureInvariant | RegexOptions.NonBacktracking)]
    private static partial Regex StructuredPayloadRegex();

    /// <summary>Timestamp at the start of a payload body.</summary>
    [GeneratedRegex(
        @"^(?<ts>\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2}(?:\.\d{1,9})?(?: [+-]\d{2}:\d{2})?)",
        RegexOptions.ExplicitCapture | RegexOptions.CultureInvariant | RegexOptions.NonBacktracking)]
    private static partial Regex PayloadTimestampRegex();
}
