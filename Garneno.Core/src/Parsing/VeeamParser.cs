/*
 * Reads Veeam service and agent logs line by line through TextLogReader, which numbers the lines
 * and calls ParseOne on each. The two ParseAsync overloads differ only in whether an assumed zone
 * reaches NaiveTimestamp.ToUtc. ParseOne returns null for blank lines and passes lines without the
 * bracketed stamp to TextLogReader.Unmatched. For every other line it builds all fields from the
 * named regex groups.
 */
using System.Globalization;
using System.Text.RegularExpressions.Generated;
using Garneno.Core.Models;
using static Garneno.Core.Parsing.TextLogReader;

namespace Garneno.Core.Parsing;

/// <summary>
/// Veeam Backup &amp; Replication service and agent logs (Svc.*.log, Job.*.log, Agent.*.log):
/// <c>[dd.MM.yyyy HH:mm:ss] &lt;thread&gt; Level [component] message</c>. Stamps are the server's local
/// wall clock with no zone. Lines without the bracketed stamp (stack traces, wrapped messages) are
/// kept as text with no timestamp.
/// </summary>
public sealed class VeeamParser : ITimezoneAwareParser
{
    public string FormatToken => "veeam";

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
        var match = BracketDottedDateLogRegex.Instance.Match(rawLine);
        if (!match.Success)
        {
            return TextLogReader.Unmatched(sourceId, lineNumber, rawLine);
        }

        var g = match.Groups;
        // The raw stamp is rebuilt from the groups rather than cut from the line, so its form is
        // set by this template: [14.03.2024 09:05:07] yields 14.03.2024 09:05:07.
        var timestampRaw = string.Create(CultureInfo.InvariantCulture,
            $"{g["day"].Value}.{g["mon"].Value}.{g["year"].Value} {g["h"].Value}:{g["min"].Value}:{g["s"].Value}");
        // Each group is parsed as an int. Without an assumed zone, null goes to
        // NaiveTimestamp.ToUtc, as it does from the plain ParseAsync overload.
        var timestamp = NaiveTimestamp.ToUtc(Int(g["year"].Value), Int(g["mon"].Value), Int(g["day"].Value),
            Int(g["h"].Value), Int(g["min"].Value), Int(g["s"].Value), assumedZone);
        // The component group is optional; when present, it is put back in brackets before the
        // message. The thread and level never reach the text.
        var text = g["comp"].Success ? $"[{g["comp"].Value}] {g["msg"].Value}" : g["msg"].Value;
        // A level word that MapLevelWord does not know leaves the severity null.
        return new LogLine(new LineRef(sourceId, lineNumber), text, timestamp, timestampRaw,
            TextLogReader.MapLevelWord(g["sev"].Value));
    }

    internal static bool IsRecordMatch(string line) => BracketDottedDateLogRegex.Instance.IsMatch(line);
}
