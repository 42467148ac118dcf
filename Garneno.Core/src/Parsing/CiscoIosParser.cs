using System.Globalization;
using System.Text.RegularExpressions;
using System.Text.RegularExpressions.Generated;
using Garneno.Core.Models;
using static Garneno.Core.Parsing.TextLogReader;

namespace Garneno.Core.Parsing;

/// <summary>
/// Cisco IOS / IOS-XE logging (<c>show logging</c> or a syslog relay): <c>[seq: ][*]Mmm dd [yyyy ]hh:mm:ss[.fff]: %FAC-SEV-MNEMONIC: msg</c>,
/// the year-prefixed form, and bare <c>%FAC-SEV-MNEMONIC: msg</c>. The severity digit follows the
/// syslog codes. Stamps carry no zone; a stamp without a year takes the file's year.
/// </summary>
public sealed class CiscoIosParser : ITimezoneAwareParser
{
    public string FormatToken => "cisco-ios";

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

    private static IAsyncEnumerable<LogLine> ParseCore(string path, Guid sourceId, TimeZoneInfo? assumedZone,
        CancellationToken cancellationToken)
    {
        // A stamp without a year takes the year of the file's last write (UTC), or the current UTC
        // year when the file is missing. Lines written before a New Year but saved after it
        // therefore land one year late.
        var yearHint = File.Exists(path) ? File.GetLastWriteTimeUtc(path).Year : DateTime.UtcNow.Year;
        return TextLogReader.ReadAsync(path, sourceId,
            (n, raw) => ParseOne(sourceId, n, raw, yearHint, assumedZone), cancellationToken);
    }

    public static LogLine? ParseOne(Guid sourceId, long lineNumber, string rawLine, int yearHint, TimeZoneInfo? assumedZone = null)
    {
        var match = Match(rawLine);
        if (match is null)
        {
            return TextLogReader.Unmatched(sourceId, lineNumber, rawLine);
        }

        DateTimeOffset? timestamp = null;
        string? timestampRaw = null;
        // The bare %FAC-SEV-MNEMONIC form has no month group, so timestamp and timestampRaw stay
        // null.
        if (match.Groups["mon"].Success)
        {
            var year = match.Groups["year"].Success ? Int(match.Groups["year"].Value) : yearHint;
            // The raw stamp is rebuilt as "Mmm dd yyyy hh:mm:ss" with the resolved year. Any
            // sequence number, asterisk or fraction is dropped.
            timestampRaw = string.Create(CultureInfo.InvariantCulture,
                $"{match.Groups["mon"].Value} {match.Groups["day"].Value} {year} {match.Groups["h"].Value}:{match.Groups["min"].Value}:{match.Groups["s"].Value}");
            timestamp = NaiveTimestamp.ToUtc(year, TextLogReader.MonthNumber(match.Groups["mon"].Value),
                Int(match.Groups["day"].Value), Int(match.Groups["h"].Value), Int(match.Groups["min"].Value),
                Int(match.Groups["s"].Value), assumedZone);
        }

        // The line text keeps only the facility, severity, mnemonic and message; the stamp and any
        // PRI header are left out.
        var text = $"%{match.Groups["fac"].Value}-{match.Groups["sev"].Value}-{match.Groups["mne"].Value}:{match.Groups["msg"].Value}";
        // The severity digit is mapped with the syslog codes.
        var severity = SyslogParser.MapSeverityCode(Int(match.Groups["sev"].Value));
        return new LogLine(new LineRef(sourceId, lineNumber), text, timestamp, timestampRaw, severity);
    }

    internal static bool IsRecordMatch(string line) => Match(line) is not null;

    private static Match? Match(string? line)
    {
        if (string.IsNullOrWhiteSpace(line)) return null;
        // A relayed line keeps its syslog PRI in front of the IOS text.
        var pri = SyslogPriorityHeaderRegex.Instance.Match(line);
        // The PRI is stripped before the patterns run, so a relayed line matches the same patterns
        // as a local one.
        var body = pri.Success ? line[pri.Length..] : line;
        // The patterns are tried in order and the first match wins. The order therefore decides
        // which groups, such as "year" or "mon", are present.
        foreach (var regex in Patterns)
        {
            var match = regex.Match(body);
            if (match.Success) return match;
        }
        return null;
    }

    private static readonly Regex[] Patterns =
        [CiscoSyslogRegex.Instance, CiscoYearPrefixedSyslogRegex.Instance, CiscoFacilityMessageRegex.Instance];
}
