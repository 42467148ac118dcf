/*
 * Reads a GlobalProtect client text log line by line through TextLogReader, which numbers the
 * lines and calls ParseOne on each. Both ParseAsync overloads pass the same ParseOne. Only the
 * zone-aware overload supplies assumedZone; otherwise null reaches NaiveTimestamp.ToUtc. ParseOne
 * returns null for blank lines and sends lines without the header to TextLogReader.Unmatched. For
 * every other line it builds the timestamp, message text and severity from the header groups.
 */
using System.Globalization;
using System.Text.RegularExpressions.Generated;
using Garneno.Core.Models;

namespace Garneno.Core.Parsing;

/// <summary>
/// GlobalProtect client service log (<c>PanGPS.log</c>, <c>PanGPA.log</c>) in its text form:
/// <c>(P&lt;pid&gt;|T&lt;tid&gt;) MM/dd/yy HH:mm:ss:fff Level(line): message</c>. Stamps are the
/// endpoint's local time with no zone. Fatal maps to Critical. Lines without the header (wrapped
/// messages, dumps) are kept as text with no timestamp.
/// </summary>
public sealed class PanGpsLogParser : ITimezoneAwareParser
{
    public string FormatToken => "pangps";

    public IAsyncEnumerable<LogLine> ParseAsync(string path, Guid sourceId, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        return TextLogReader.ReadAsync(path, sourceId, (n, raw) => ParseOne(sourceId, n, raw), cancellationToken);
    }

    public IAsyncEnumerable<LogLine> ParseAsync(string path, Guid sourceId, TimeZoneInfo assumedZone,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentNullException.ThrowIfNull(assumedZone);
        return TextLogReader.ReadAsync(path, sourceId, (n, raw) => ParseOne(sourceId, n, raw, assumedZone), cancellationToken);
    }

    public static LogLine? ParseOne(Guid sourceId, long lineNumber, string? rawLine, TimeZoneInfo? assumedZone = null)
    {
        if (string.IsNullOrWhiteSpace(rawLine)) return null;
        var match = ProcessThreadLogRegex.Instance.Match(rawLine);
        if (!match.Success)
        {
            return TextLogReader.Unmatched(sourceId, lineNumber, rawLine);
        }

        var timestampRaw = match.Groups["ts"].Value;
        DateTimeOffset? timestamp = null;
        // The stamp is first parsed as a wall-clock DateTime. If that fails, timestamp stays null
        // while timestampRaw still keeps the text. NaiveTimestamp.ToUtc takes whole seconds, so
        // milliseconds are added afterwards: 03/14/24 09:05:07:250 becomes 09:05:07 on 2024-03-14
        // in the chosen zone, plus 250 ms.
        if (DateTime.TryParseExact(timestampRaw, "MM/dd/yy HH:mm:ss:fff", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var local))
        {
            timestamp = NaiveTimestamp.ToUtc(local.Year, local.Month, local.Day, local.Hour, local.Minute, local.Second, assumedZone)
                ?.AddMilliseconds(local.Millisecond);
        }
        // Cuts match.Length characters from the front, which is the header when the match starts
        // the line, then trims the gap before the message.
        var text = rawLine[match.Length..].TrimStart();
        return new LogLine(new LineRef(sourceId, lineNumber), text, timestamp, timestampRaw,
            TextLogReader.MapLevelWord(match.Groups["sev"].Value));
    }

    internal static bool IsRecordMatch(string line) => ProcessThreadLogRegex.Instance.IsMatch(line);
}
