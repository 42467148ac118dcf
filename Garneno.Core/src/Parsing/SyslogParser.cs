using System.Globalization;
using System.Text.RegularExpressions.Generated;
using Garneno.Core.Models;
using static Garneno.Core.Parsing.TextLogReader;

namespace Garneno.Core.Parsing;

/// <summary>
/// Syslog files in either wire form: RFC 3164 (<c>&lt;34&gt;Oct 11 22:14:15 host tag[pid]: msg</c>, the
/// classic /var/log/messages shape with no year and no zone) and RFC 5424
/// (<c>&lt;34&gt;1 2003-10-11T22:14:15.003Z host app procid msgid - msg</c>). The PRI header, when
/// present, gives the severity; otherwise a level word in the message does. A line that fits
/// neither form is kept as text with no timestamp, so continuation lines are not lost.
/// </summary>
public sealed class SyslogParser : ITimezoneAwareParser
{
    private readonly TimeProvider _timeProvider;

    public SyslogParser() : this(TimeProvider.System) { }

    public SyslogParser(TimeProvider timeProvider)
    {
        ArgumentNullException.ThrowIfNull(timeProvider);
        _timeProvider = timeProvider;
    }

    public string FormatToken => "syslog";

    public IAsyncEnumerable<LogLine> ParseAsync(string path, Guid sourceId, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        return ParseCore(path, sourceId, null, cancellationToken);
    }

    public IAsyncEnumerable<LogLine> ParseAsync(string path, Guid sourceId, TimeZoneInfo assumedZone,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentNullException.ThrowIfNull(assumedZone);
        return ParseCore(path, sourceId, assumedZone, cancellationToken);
    }

    private IAsyncEnumerable<LogLine> ParseCore(string path, Guid sourceId, TimeZoneInfo? assumedZone,
        CancellationToken cancellationToken)
    {
        // RFC 3164 stamps carry no year: the file's last write time gives it, as for NetScaler.
        var yearHint = File.Exists(path) ? File.GetLastWriteTimeUtc(path).Year : _timeProvider.GetUtcNow().Year;
        return TextLogReader.ReadAsync(path, sourceId,
            (n, raw) => string.IsNullOrWhiteSpace(raw) ? null : ParseLine(sourceId, n, raw, yearHint, assumedZone),
            cancellationToken);
    }

    public LogLine ParseLine(Guid sourceId, long lineNumber, string raw, int yearHint) =>
        ParseLine(sourceId, lineNumber, raw, yearHint, null);

    /// <summary>One line as received (the syslog listener's path): stamps without a zone read as UTC.</summary>
    public static LogLine ParseOne(Guid sourceId, long lineNumber, string raw, int yearHint) =>
        ParseLine(sourceId, lineNumber, raw, yearHint, null);

    private static LogLine ParseLine(Guid sourceId, long lineNumber, string raw, int yearHint, TimeZoneInfo? assumedZone)
    {
        ArgumentNullException.ThrowIfNull(raw);
        var rest = raw;
        Severity? severity = null;
        var pri = SyslogPriorityHeaderRegex.Instance.Match(rest);
        if (pri.Success)
        {
            severity = MapSeverityCode(int.Parse(pri.Groups["pri"].Value, CultureInfo.InvariantCulture) % 8);
            rest = rest[pri.Length..];
            // RFC 5424 puts its version right after the PRI.
            if (rest.StartsWith("1 ", StringComparison.Ordinal)) rest = rest[2..];
        }

        DateTimeOffset? timestamp = null;
        string? timestampRaw = null;
        var iso = IsoTimestampStartRegex.Instance.Match(rest);
        if (iso.Success)
        {
            timestampRaw = iso.Value;
            if (DateTimeOffset.TryParse(iso.Value, CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed))
                timestamp = parsed.ToUniversalTime();
            rest = rest[iso.Length..].TrimStart();
        }
        else if (ClassicSyslogTimestampRegex.Instance.Match(rest) is { Success: true } classic)
        {
            timestampRaw = classic.Value;
            timestamp = NaiveTimestamp.ToUtc(yearHint, TextLogReader.MonthNumber(classic.Groups["mon"].Value),
                Int(classic.Groups["day"].Value), Int(classic.Groups["h"].Value), Int(classic.Groups["m"].Value),
                Int(classic.Groups["s"].Value), assumedZone);
            rest = rest[classic.Length..].TrimStart();
        }

        severity ??= TextLogReader.MapLevelWord(LogLevelKeywordRegex.Instance.Match(rest) is { Success: true } m ? m.Value : null);
        return new LogLine(new LineRef(sourceId, lineNumber), timestampRaw is null ? raw : rest, timestamp, timestampRaw, severity);
    }

    /// <summary>A PRI header, or a classic or ISO stamp followed by a host and tag.</summary>
    internal static bool IsRecordMatch(string line)
    {
        var pri = SyslogPriorityHeaderRegex.Instance.Match(line);
        var rest = pri.Success ? line[pri.Length..] : line;
        if (rest.StartsWith("1 ", StringComparison.Ordinal)) rest = rest[2..];
        var stamp = ClassicSyslogTimestampRegex.Instance.Match(rest);
        if (!stamp.Success) stamp = IsoTimestampStartRegex.Instance.Match(rest);
        return stamp.Success ? SyslogHeaderRegex.Instance.IsMatch(rest[stamp.Length..].TrimStart()) : pri.Success;
    }

    /// <summary>Syslog severity codes: 0-2 (emerg, alert, crit) Critical, 3 Error, 4 Warn, 5-6 Info, 7 Debug.</summary>
    public static Severity MapSeverityCode(int code) => code switch
    {
        <= 2 => Severity.Critical,
        3 => Severity.Error,
        4 => Severity.Warn,
        7 => Severity.Debug,
        _ => Severity.Info
    };
}
