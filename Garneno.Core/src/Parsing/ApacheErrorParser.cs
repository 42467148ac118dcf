/*
 * Reads a possibly compressed log file line by line and turns each line that matches LineRegex
 * into a LogLine, dropping blank or non-matching lines. ParseAsync checks its arguments and hands
 * off to ParseAsyncCore, which detects the encoding, streams decoded lines and calls ParseOne with
 * a running line number. ParseOne reads the regex groups, builds canonical timestamp text,
 * converts the local time through TryParseTimestamp and maps the level with MapSeverity. The
 * optional assumed zone passes unchanged down to NaiveTimestamp.ToUtc.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Garneno.Core.Compression;
using Garneno.Core.EncodingDetection;
using Garneno.Core.Models;

namespace Garneno.Core.Parsing;

/// <summary>
/// Parses Apache httpd 2.4 error log lines into <see cref="LogLine"/>:
/// "[Sat Oct 11 14:32:01.123456 2009] [core:error] [pid 1] msg".
/// Naive local timestamps; per-line format token.
/// </summary>
public sealed partial class ApacheErrorParser : ITimezoneAwareParser
{
    public string FormatToken => "apache-error";

    public IAsyncEnumerable<LogLine> ParseAsync(string path, Guid sourceId,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        // No zone is given here, so null reaches NaiveTimestamp.ToUtc.
        return ParseAsyncCore(path, sourceId, null, cancellationToken);
    }

    public IAsyncEnumerable<LogLine> ParseAsync(string path, Guid sourceId, TimeZoneInfo assumedZone,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentNullException.ThrowIfNull(assumedZone);
        return ParseAsyncCore(path, sourceId, assumedZone, cancellationToken);
    }

    private static async IAsyncEnumerable<LogLine> ParseAsyncCore(string path, Guid sourceId,
        TimeZoneInfo? assumedZone, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        long counter = 0;
        var encoding = EncodingDetector.DetectEncoding(path);
        await foreach (var raw in DecompressionHelper.ReadLinesAsync(path, encoding, cancellationToken).ConfigureAwait(false))
        {
            // Counts every raw line, including blank or unmatched ones, so line numbers stay
            // 1-based positions in the decoded file.
            counter++;
            var parsed = ParseOne(sourceId, counter, raw, assumedZone);
            if (parsed is not null)
            {
                yield return parsed;
            }

            // Forces an asynchronous continuation after each line, so a reader that completes
            // synchronously does not run the whole file in one go.
            await Task.Yield();
        }
    }

    public static LogLine? ParseOne(Guid sourceId, long lineNumber, string? rawLine, TimeZoneInfo? assumedZone = null)
    {
        if (string.IsNullOrWhiteSpace(rawLine))
        {
            return null;
        }

        var match = LineRegex.Match(rawLine);
        if (!match.Success)
        {
            return null;
        }

        // Drops the weekday and fractional seconds, so "[Sat Oct 11 14:32:01.123456 2009]" gives
        // "Oct 11 14:32:01 2009".
        var canonical = $"{match.Groups["mon"].Value} {match.Groups["day"].Value} "
                      + $"{match.Groups["h"].Value}:{match.Groups["min"].Value}:{match.Groups["s"].Value} "
                      + $"{match.Groups["year"].Value}";
        var ts = TryParseTimestamp(
            match.Groups["mon"].Value, match.Groups["day"].Value, match.Groups["year"].Value,
            match.Groups["h"].Value, match.Groups["min"].Value, match.Groups["s"].Value, assumedZone);
        var message = match.Groups["msg"].Value.Trim();
        var severity = MapSeverity(match.Groups["level"].Value);
        return new LogLine(new LineRef(sourceId, lineNumber), message, ts, canonical, severity);
    }

    /// <summary>
    /// DEBUG -> Debug; INFO/NOTICE -> Info; WARN -> Warn; ERROR -> Error; CRIT/ALERT/EMERG -> Critical.
    /// </summary>
    public static Severity? MapSeverity(string? levelText) => levelText switch
    {
        "debug" => Severity.Debug,
        "info" or "notice" => Severity.Info,
        "warn" => Severity.Warn,
        "error" => Severity.Error,
        "alert" or "emerg" or "crit" => Severity.Critical,
        _ => null
    };

    private static DateTimeOffset? TryParseTimestamp(string mon, string day, string year,
        string h, string min, string s, TimeZoneInfo? assumedZone)
    {
        // A failed number parse yields a null timestamp, but ParseOne still returns the line.
        if (!int.TryParse(day, CultureInfo.InvariantCulture, out var dayNum)
            || !int.TryParse(year, CultureInfo.InvariantCulture, out var yearNum)
            || !int.TryParse(h, CultureInfo.InvariantCulture, out var hour)
            || !int.TryParse(min, CultureInfo.InvariantCulture, out var minute)
            || !int.TryParse(s, CultureInfo.InvariantCulture, out var second))
        {
            return null;
        }
        // The match is case-sensitive. "Oct" is index 9, giving month 10, while an unknown name
        // such as "oct" gives -1 + 1 = 0.
        var monthIndex = Array.IndexOf(MonthNames, mon) + 1;
        if (monthIndex == 0)
        {
            return null;
        }
        return NaiveTimestamp.ToUtc(yearNum, monthIndex, dayNum, hour, minute, second, assumedZone);
    }

    private static readonly string[] MonthNames =
        ["Jan", "Feb", "Mar", "Apr", "May", "Jun", "Jul", "Aug", "Sep", "Oct", "Nov", "Dec"];

    [GeneratedRegex(
        @"^\[\w{3} (?<mon>[A-Za-z]{3}) +(?<day>\d{1,2}) (?<h>\d{2}):(?<min>\d{2}):(?<s>\d{2})(?:\.\d+)? (?<year>\d{4})\] \[(?:[^:\]]+:)?(?<level>debug|info|notice|warn|error|crit|alert|emerg)\] (?<msg>.+)$",
        RegexOptions.ExplicitCapture | RegexOptions.CultureInvariant | RegexOptions.NonBacktracking)]
    private static partial Regex BuildLineRegex();

    private static readonly Regex LineRegex = BuildLineRegex();
}
