/*
 * Turns NetScaler syslog text into LogLine records, preferring the appliance's own GMT timestamp
 * in the payload and handing any line without one to a shared SyslogParser built on the same
 * TimeProvider. ParseAsync picks a year hint, then ParseAsyncCore reads the file through encoding
 * detection and a decompression stream, one line at a time. The year of the last payload timestamp
 * carries forward to later lines that lack one. Severity comes from a <facility.level> tag or a
 * leading PRI number. Static helpers also test whether a line is a NetScaler record and pull out
 * the fields of strict audit lines.
 */
using System.Globalization;
using System.Text.RegularExpressions;

using Garneno.Core.Compression;
using Garneno.Core.EncodingDetection;
using Garneno.Core.Models;

namespace Garneno.Core.Parsing;

/// <summary>
/// NetScaler syslog parser. Prefers the appliance's payload timestamp (e.g. 05/20/2026:03:37:07 GMT)
/// and hands off to the shared syslog parser when it's absent.
/// </summary>
public sealed partial class NetScalerSyslogParser : ILogParser
{
    private readonly TimeProvider _timeProvider;
    /// <summary>
    /// The fallback shares the injected TimeProvider, so tests that fix the clock affect both
    /// parsing paths.
    /// </summary>
    private readonly SyslogParser _fallback;

    public NetScalerSyslogParser() : this(TimeProvider.System) { }

    public NetScalerSyslogParser(TimeProvider timeProvider)
    {
        ArgumentNullException.ThrowIfNull(timeProvider);
        _timeProvider = timeProvider;
        _fallback = new SyslogParser(timeProvider);
    }

    /// <summary>
    /// Names this parser's format so callers can select it.
    /// </summary>
    public string FormatToken => "netscaler-syslog";

    // A record carries both the GMT payload timestamp and a PPE token.
    public static bool IsRecordMatch(string line)
    {
        ArgumentNullException.ThrowIfNull(line);
        // Both patterns must hit somewhere in the line, in any order; a GMT timestamp without a
        // token like 0-PPE-1 does not count.
        return PayloadTimestampRegex().IsMatch(line) && PpeTokenRegex().IsMatch(line);
    }

    public IAsyncEnumerable<LogLine> ParseAsync(string path, Guid sourceId, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        // The year comes from the file's last write time when the file exists, otherwise from the
        // current UTC clock, and is only used for lines sent to the fallback.
        var yearHint = File.Exists(path) ? File.GetLastWriteTimeUtc(path).Year : _timeProvider.GetUtcNow().Year;
        // The checks above run as soon as the method is called, because the body of an async
        // iterator would not start until enumeration begins.
        return ParseAsyncCore(path, sourceId, yearHint, cancellationToken);
    }

    public LogLine ParseLine(Guid sourceId, long lineNumber, string raw, int yearHint)
    {
        ArgumentNullException.ThrowIfNull(raw);
        // A single line gets no year carry-over, so the caller's yearHint goes straight to the
        // fallback.
        if (TryParsePayloadTimestamp(raw, out var utc, out var rawTimestamp))
        {
            return new LogLine(new LineRef(sourceId, lineNumber), raw, utc, rawTimestamp, InferSeverity(raw), null);
        }
        return _fallback.ParseLine(sourceId, lineNumber, raw, yearHint);
    }

    private async IAsyncEnumerable<LogLine> ParseAsyncCore(string path, Guid sourceId, int yearHint,
                                                            [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken)
    {
        var encoding = EncodingDetector.DetectEncoding(path);

        // Detect compression and create appropriate stream
        await using var stream = DecompressionHelper.OpenDecompressedStream(path);
        // A byte order mark in the stream overrides the detected encoding.
        using var reader = new StreamReader(stream, encoding, detectEncodingFromByteOrderMarks: true);

        var lineNumber = 0L;
        // Example: after a line stamped 12/31/2025:23:59:59 GMT, a following line without a
        // payload timestamp goes to the fallback with 2025, not the file's write year.
        var currentYear = yearHint;  // Persists across continuation lines

        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var raw = await reader.ReadLineAsync(cancellationToken).ConfigureAwait(false);
            if (raw is null)
            {
                break;
            }

            // Line numbers start at 1 and count every line read, including blank ones.
            lineNumber++;
            LogLine result;

            if (TryParsePayloadTimestamp(raw, out var utc, out var rawTimestamp))
            {
                // Update current year from this line
                currentYear = utc.Year;
                result = new LogLine(new LineRef(sourceId, lineNumber), raw, utc, rawTimestamp, InferSeverity(raw), null);
            }
            else
            {
                // Continuation line - use current year context
                result = _fallback.ParseLine(sourceId, lineNumber, raw, currentYear);
            }

            yield return result;
        }
    }

    internal static bool TryParsePayloadTimestamp(string line, out DateTimeOffset utc, out string rawTimestamp)
    {
        var match = PayloadTimestampRegex().Match(line);
        // The regex only checks the digit layout, so TryParseExact rejects impossible values such
        // as month 13. The line is then treated as having no timestamp. The GMT suffix means the
        // value is read as UTC with a zero offset.
        if (match.Success && DateTimeOffset.TryParseExact(
            match.Groups["date"].ValueSpan,
            "MM/dd/yyyy:HH:mm:ss",
            CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
            out utc))
        {
            // The raw text keeps the " GMT" suffix, for example "05/20/2026:03:37:07 GMT".
            rawTimestamp = match.Value;
            return true;
        }
        utc = default;
        rawTimestamp = string.Empty;
        return false;
    }

    // Strict audit-syslog field extraction.
    public static bool TryParseAuditFields(string line, out NetScalerAuditFields fields)
    {
        ArgumentNullException.ThrowIfNull(line);
        var match = AuditPayloadRegex().Match(line);
        if (!match.Success
            || !DateTimeOffset.TryParseExact(match.Groups["date"].ValueSpan, "MM/dd/yyyy:HH:mm:ss",
                CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var utc)
            || !long.TryParse(match.Groups["msgid"].ValueSpan, CultureInfo.InvariantCulture, out var msgId))
        {
            fields = default;
            return false;
        }
        fields = new NetScalerAuditFields(
            match.Groups["nsip"].Success ? match.Groups["nsip"].Value : null,
            utc,
            match.Groups["host"].Value,
            match.Groups["ppe"].Value,
            match.Groups["partition"].Value,
            match.Groups["feature"].Value,
            match.Groups["class"].Value,
            msgId,
            match.Groups["msg"].Value);
        return true;
    }

    internal static Severity? InferSeverity(string line)
    {
        // Prefer an explicit level keyword that NetScaler writes as <facility.level>.
        var levelMatch = FacilityLevelRegex().Match(line);
        if (levelMatch.Success)
        {
            // The level is compared in upper case, so "warning" and "WARN" both map to Warn. An
            // unknown level returns null at once, without trying the PRI prefix.
            return levelMatch.Groups["lvl"].Value.ToUpperInvariant() switch
            {
                "EMERG" or "PANIC" or "ALERT" or "CRIT" or "CRITICAL" => Severity.Critical,
                "ERROR" or "ERR" => Severity.Error,
                "WARN" or "WARNING" => Severity.Warn,
                "INFO" or "NOTICE" => Severity.Info,
                "DEBUG" => Severity.Debug,
                _ => null,
            };
        }

        // Fall back to a leading PRI number.
        var priMatch = PriPrefixRegex().Match(line);
        if (priMatch.Success && int.TryParse(priMatch.Groups["pri"].ValueSpan, CultureInfo.InvariantCulture, out var priority))
        {
            // The low three bits of a syslog PRI value are its severity. For example, <134> gives
            // 134 & 7 = 6, which is Info.
            return (priority & 7) switch
            {
                0 or 1 or 2 => Severity.Critical,
                3 => Severity.Error,
                4 => Severity.Warn,
                5 or 6 => Severity.Info,
                7 => Severity.Debug,
                _ => null,
            };
        }

        return null;
    }

    /// <summary>
    /// The pattern can match anywhere in the line and captures only the date part before " GMT".
    /// </summary>
    [GeneratedRegex(@"(?<date>\d{2}/\d{2}/\d{4}:\d{2}:\d{2}:\d{2}) GMT", RegexOptions.CultureInvariant | RegexOptions.ExplicitCapture | RegexOptions.NonBacktracking)]
    private static partial Regex PayloadTimestampRegex();

    /// <summary>
    /// The word boundaries keep the token from matching inside longer digit runs, as in "0-PPE-1".
    /// </summary>
    [GeneratedRegex(@"\b\d+-PPE-\d+\b", RegexOptions.CultureInvariant | RegexOptions.ExplicitCapture | RegexOptions.NonBacktracking)]
    private static partial Regex PpeTokenRegex();

    [GeneratedRegex(@"<(?<fac>[A-Za-z][A-Za-z0-9]*)\.(?<lvl>[A-Za-z]+)>", RegexOptions.CultureInvariant | RegexOptions.NonBacktracking)]
    private static partial Regex FacilityLevelRegex();

    /// <summary>
    /// The PRI must open the line and has one to three digits.
    /// </summary>
    [GeneratedRegex(@"^<(?<pri>\d{1,3})>", RegexOptions.CultureInvariant | RegexOptions.NonBacktracking)]
    private static partial Regex PriPrefixRegex();

    // Optional leading source IP so un-prefixed lines parse; the message runs to the end of the line.
    [GeneratedRegex(@"(?:(?<nsip>\d{1,3}(?:\.\d{1,3}){3})\s+)?(?<date>\d{2}/\d{2}/\d{4}:\d{2}:\d{2}:\d{2}) GMT\s+(?<host>\S+)\s+(?<ppe>\d+-PPE-\d+)\s+:\s+(?<partition>\S+)\s+(?<feature>\S+)\s+(?<class>\S+)\s+(?<msgid>\d+)\s+\d+\s+:\s*(?<msg>.*)$",
        RegexOptions.CultureInvariant | RegexOptions.ExplicitCapture | RegexOptions.NonBacktracking)]
    private static partial Regex AuditPayloadRegex();
}

/// <summary>
/// An exception type with the three usual constructors; nothing in this parser throws it.
/// </summary>
public sealed class NetScalerTraceFormatException : Exception
{
    public NetScalerTraceFormatException() { }
    public NetScalerTraceFormatException(string message) : base(message) { }
    public NetScalerTraceFormatException(string message, Exception innerException) : base(message, innerException) { }
}
