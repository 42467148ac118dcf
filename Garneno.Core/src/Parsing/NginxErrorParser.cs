/*
 * Parses nginx error log lines into log records and plugs into the shared text reader, which calls
 * ParseOne once per line with its line number. Both ParseAsync overloads feed the same ParseOne;
 * they differ only in whether an assumed zone reaches NaiveTimestamp.ToUtc. Lines that fail the
 * record regex are not dropped but handed to TextLogReader.Unmatched.
 */
using System.Globalization;
using System.Text.RegularExpressions.Generated;
using Garneno.Core.Models;
using static Garneno.Core.Parsing.TextLogReader;

namespace Garneno.Core.Parsing;

/// <summary>
/// nginx error log lines: <c>yyyy/MM/dd HH:mm:ss [level] pid#tid: message</c>. Stamps are the
/// server's local time with no zone; the levels are Apache's, mapped the same way.
/// </summary>
public sealed class NginxErrorParser : ITimezoneAwareParser
{
    public string FormatToken => "nginx-error";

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

    /// <summary>
    /// Blank lines give null rather than an unmatched record; lines that do not fit the regex
    /// become unmatched records that keep the raw text.
    /// </summary>
    public static LogLine? ParseOne(Guid sourceId, long lineNumber, string? rawLine, TimeZoneInfo? assumedZone = null)
    {
        if (string.IsNullOrWhiteSpace(rawLine)) return null;
        var match = NginxErrorLogRegex.Instance.Match(rawLine);
        if (!match.Success)
        {
            return TextLogReader.Unmatched(sourceId, lineNumber, rawLine);
        }

        var g = match.Groups;
        // The raw stamp is rebuilt from the captured groups in yyyy/MM/dd HH:mm:ss form, while the
        // parsed value comes from the same groups as integers.
        var timestampRaw = string.Create(CultureInfo.InvariantCulture,
            $"{g["year"].Value}/{g["mon"].Value}/{g["day"].Value} {g["h"].Value}:{g["min"].Value}:{g["s"].Value}");
        var timestamp = NaiveTimestamp.ToUtc(Int(g["year"].Value), Int(g["mon"].Value), Int(g["day"].Value),
            Int(g["h"].Value), Int(g["min"].Value), Int(g["s"].Value), assumedZone);
        return new LogLine(new LineRef(sourceId, lineNumber), g["msg"].Value, timestamp, timestampRaw,
            ApacheErrorParser.MapSeverity(g["level"].Value));
    }

    /// <summary>
    /// Uses the same regex instance as ParseOne, so a line it accepts is one ParseOne turns into a
    /// full record.
    /// </summary>
    internal static bool IsRecordMatch(string line) => NginxErrorLogRegex.Instance.IsMatch(line);
}
