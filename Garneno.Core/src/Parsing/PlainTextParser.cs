using System.Globalization;
using System.Text.RegularExpressions.Generated;
using Garneno.Core.Models;
using static Garneno.Core.Parsing.TextLogReader;

namespace Garneno.Core.Parsing;

/// <summary>
/// The fallback for a file no other parser recognises: every non-blank line becomes a line. The
/// first ISO-style stamp in the line (<c>yyyy-MM-dd[T ]HH:mm:ss[.f][zone]</c>), or else a classic
/// syslog stamp at its start, gives the timestamp (read as UTC when it carries no zone); the first
/// level word gives the severity.
/// </summary>
public sealed class PlainTextParser : ILogParser
{
    public string FormatToken => "plaintext";

    public IAsyncEnumerable<LogLine> ParseAsync(string path, Guid sourceId, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        var year = File.Exists(path) ? File.GetLastWriteTimeUtc(path).Year : DateTime.UtcNow.Year;
        return TextLogReader.ReadAsync(path, sourceId, (n, raw) => ParseOne(sourceId, n, raw, year), cancellationToken);
    }

    public static LogLine? ParseOne(Guid sourceId, long lineNumber, string? rawLine, int yearHint)
    {
        if (string.IsNullOrWhiteSpace(rawLine)) return null;

        DateTimeOffset? timestamp = null;
        string? timestampRaw = null;
        var iso = IsoTimestampAnywhereRegex.Instance.Match(rawLine);
        if (iso.Success)
        {
            timestampRaw = iso.Value;
            if (DateTimeOffset.TryParse(iso.Value, CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var parsed))
            {
                timestamp = parsed;
            }
        }
        else if (ClassicSyslogTimestampRegex.Instance.Match(rawLine) is { Success: true } classic)
        {
            timestampRaw = classic.Value;
            timestamp = NaiveTimestamp.ToUtc(yearHint, TextLogReader.MonthNumber(classic.Groups["mon"].Value),
                Int(classic.Groups["day"].Value), Int(classic.Groups["h"].Value), Int(classic.Groups["m"].Value),
                Int(classic.Groups["s"].Value), null);
        }

        var level = LogLevelWordRegex.Instance.Match(rawLine);
        return new LogLine(new LineRef(sourceId, lineNumber), rawLine, timestamp, timestampRaw,
            level.Success ? TextLogReader.MapLevelWord(level.Value) : null);
    }
}
