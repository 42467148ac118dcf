using System.Globalization;
using System.Text.RegularExpressions;
using System.Text.RegularExpressions.Generated;
using Garneno.Core.Models;

namespace Garneno.Core.Parsing;

/// <summary>
/// Web server access logs: the Apache/nginx common and combined formats
/// (<c>host ident user [dd/Mon/yyyy:HH:mm:ss +zzzz] "GET /path HTTP/1.1" status bytes …</c>) and the
/// status-first IIS/proxy form. Both stamps carry their offset. The status gives the severity:
/// 5xx Error, 4xx Warn, anything else Info. The line text is kept whole.
/// </summary>
public sealed class WebAccessParser : ILogParser
{
    public string FormatToken => "web-access";

    public IAsyncEnumerable<LogLine> ParseAsync(string path, Guid sourceId, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        return TextLogReader.ReadAsync(path, sourceId, (n, raw) => ParseOne(sourceId, n, raw), cancellationToken);
    }

    public static LogLine? ParseOne(Guid sourceId, long lineNumber, string? rawLine)
    {
        if (string.IsNullOrWhiteSpace(rawLine)) return null;
        var match = Match(rawLine);
        if (match is null)
        {
            return TextLogReader.Unmatched(sourceId, lineNumber, rawLine);
        }

        var g = match.Groups;
        var timestampRaw = $"{g["day"].Value}/{g["mon"].Value}/{g["year"].Value}:{g["h"].Value}:{g["min"].Value}:{g["s"].Value} {g["tz"].Value}";
        // The offset is written +hhmm; the zzz specifier reads +hh:mm.
        DateTimeOffset? timestamp = DateTimeOffset.TryParseExact(timestampRaw.Insert(timestampRaw.Length - 2, ":"), "dd/MMM/yyyy:HH:mm:ss zzz",
            CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed)
            ? parsed.ToUniversalTime()
            : null;
        var status = int.Parse(g["status"].Value, CultureInfo.InvariantCulture);
        var severity = status >= 500 ? Severity.Error : status >= 400 ? Severity.Warn : Severity.Info;
        return new LogLine(new LineRef(sourceId, lineNumber), rawLine, timestamp, timestampRaw, severity);
    }

    internal static bool IsRecordMatch(string line) => Match(line) is not null;

    private static Match? Match(string line)
    {
        var match = ApacheCombinedLogRegex.Instance.Match(line);
        if (match.Success) return match;
        match = IisAccessLogRegex.Instance.Match(line);
        return match.Success ? match : null;
    }
}
