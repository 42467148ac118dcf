using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using Garneno.Core.Compression;
using Garneno.Core.EncodingDetection;
using Garneno.Core.Models;

namespace Garneno.Core.Parsing;

/// <summary>
/// Parser for Linux kernel ring buffer output from <c>dmesg</c>. Streaming asynchronous parser for dmesg
/// content, including compressed streams unwrapped via <see cref="DecompressionHelper"/>.
/// </summary>
public sealed partial class DmesgParser : ILogParser
{
    /// <summary>Gets the format token emitted by the parser (always <c>dmesg</c>).</summary>
    public string FormatToken => "dmesg";

    /// <summary>
    /// Asynchronously parses the specified dmesg file.
    /// </summary>
    /// <param name="path">The absolute path to the file on disk.</param>
    /// <param name="sourceId">The GUID assigned to the source file.</param>
    /// <param name="cancellationToken">Token to abort parsing.</param>
    /// <returns>An asynchronous stream of parsed <see cref="LogLine"/> objects.</returns>
    public IAsyncEnumerable<LogLine> ParseAsync(
        string path,
        Guid sourceId,
        CancellationToken cancellationToken = default)
    {
        // Validating here rather than in the iterator makes a blank path throw at the call, not on
        // the first MoveNextAsync.
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        return ParseAsyncCore(path, sourceId, cancellationToken);
    }

    /// <summary>
    /// Core iterator executing the sequential dmesg parse loop, yielding to the scheduler after every line.
    /// </summary>
    private static async IAsyncEnumerable<LogLine> ParseAsyncCore(
        string path,
        Guid sourceId,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // Counts every raw line, including blank and unmatched ones that yield nothing, so line
        // numbers stay aligned with the decompressed text.
        long lineNumber = 0;
        // The encoding is detected from the file on disk before any decompression, then passed to
        // the reader for every line.
        Encoding encoding = EncodingDetector.DetectEncoding(path);
        await foreach (var rawLine in DecompressionHelper.ReadLinesAsync(path, encoding, cancellationToken).ConfigureAwait(false))
        {
            lineNumber++;
            var logLine = ParseOne(sourceId, lineNumber, rawLine);
            if (logLine is not null)
            {
                yield return logLine;
            }

            // Yielding after each line, matched or not, keeps a long run of unmatched lines from
            // holding the thread without a scheduling point.
            await Task.Yield();
        }
    }

    /// <summary>
    /// Parses a single line of dmesg. Exposed for unit tests.
    /// </summary>
    /// <param name="sourceId">Source ID.</param>
    /// <param name="lineNumber">Line number.</param>
    /// <param name="rawLine">Raw line content.</param>
    /// <returns>The parsed <see cref="LogLine"/> or null if the line shouldn't be parsed.</returns>
    public static LogLine? ParseOne(Guid sourceId, long lineNumber, string rawLine)
    {
        // A null or empty line yields no LogLine.
        if (string.IsNullOrEmpty(rawLine))
        {
            return null;
        }

        // The monotonic form is tried first; a line that fits neither form yields null rather than
        // a raw passthrough.
        var monotonicMatch = MonotonicRegex.Match(rawLine);
        if (monotonicMatch.Success)
        {
            string tsText = monotonicMatch.Groups["ts"].Value;
            string message = monotonicMatch.Groups["msg"].Value;
            // An absent level prefix gives an empty group, which ParseLevel maps to null severity.
            Severity? severity = ParseLevel(monotonicMatch.Groups["level"].Value);

            // Monotonic timestamp (Seconds since boot) — we don't have base calendar, leave null
            string rawText = string.Create(CultureInfo.InvariantCulture, $"[{tsText}] {message}");

            // Only the timestamp text is kept, so a line such as "[   12.345678] usb 1-1: new
            // device" gets a null DateTimeOffset and the tsText "12.345678".
            return new LogLine(new LineRef(sourceId, lineNumber), rawText, null, tsText, severity, null);
        }

        var humanMatch = HumanReadableRegex.Match(rawLine);
        if (humanMatch.Success)
        {
            string dow = humanMatch.Groups["dow"].Value;
            string mon = humanMatch.Groups["mon"].Value;
            string day = humanMatch.Groups["day"].Value;
            string time = humanMatch.Groups["time"].Value;
            string year = humanMatch.Groups["year"].Value;
            string message = humanMatch.Groups["msg"].Value;
            Severity? severity = ParseLevel(humanMatch.Groups["level"].Value);

            // tsText keeps the weekday and the padded day exactly as captured, while parsing uses
            // only month, day, year and time.
            string tsText = string.Create(CultureInfo.InvariantCulture, $"{dow} {mon} {day} {time} {year}");
            // An out-of-range value such as "Feb 30" or hour 25 matches the pattern but fails the
            // exact parse, leaving ts null while tsText is still kept.
            DateTimeOffset? ts = TryParseHumanTimestamp(mon, day, year, time);

            string rawText = string.Create(CultureInfo.InvariantCulture, $"[{tsText}] {message}");

            return new LogLine(new LineRef(sourceId, lineNumber), rawText, ts, tsText, severity, null);
        }

        return null;
    }

    private static DateTimeOffset? TryParseHumanTimestamp(string mon, string day, string year, string time)
    {
        string timestampStr = string.Create(CultureInfo.InvariantCulture, $"{mon} {day} {year} {time}");
        // The text carries no zone, so it is read as UTC; "Mar 5 2024 08:01:02" becomes
        // 2024-03-05T08:01:02+00:00. The weekday is not checked against the date.
        if (DateTimeOffset.TryParseExact(timestampStr, "MMM d yyyy HH:mm:ss", CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out var result))
        {
            return result;
        }
        return null;
    }

    /// <summary>
    /// Converts a dmesg log level numeral to a <see cref="Severity"/>.
    /// </summary>
    /// <param name="levelText">The parsed level text (e.g. "6").</param>
    /// <returns>The converted severity, or null if unmapped.</returns>
    public static Severity? ParseLevel(string? levelText)
    {
        // The regexes capture a single digit, so only the first character decides the level; '8'
        // and '9' fall through to null.
        if (string.IsNullOrEmpty(levelText))
        {
            return null;
        }

        // dmesg log levels (0-7):
        // 0: KERN_EMERG
        // 1: KERN_ALERT
        // 2: KERN_CRIT
        // 3: KERN_ERR
        // 4: KERN_WARNING
        // 5: KERN_NOTICE
        // 6: KERN_INFO
        // 7: KERN_DEBUG
        return levelText[0] switch
        {
            '0' or '1' or '2' => Severity.Critical,
            '3' => Severity.Error,
            '4' => Severity.Warn,
            '5' or '6' => Severity.Info,
            '7' => Severity.Debug,
            _ => null
        };
    }

    /// <summary>
    /// The optional "&lt;n&gt;" prefix is the syslog level; \s* absorbs the padding dmesg puts
    /// inside the brackets. NonBacktracking keeps the trailing ".+" linear on long lines.
    /// </summary>
    [GeneratedRegex(@"^(?:<(?<level>\d)>)?\[\s*(?<ts>\d+\.\d+)\] (?<msg>.+)$", RegexOptions.CultureInvariant | RegexOptions.ExplicitCapture | RegexOptions.NonBacktracking)]
    private static partial Regex BuildMonotonicRegex();

    /// <summary>
    /// " +" before the day allows the double space before single-digit days, e.g. "Mon Mar  5
    /// 08:01:02 2024".
    /// </summary>
    [GeneratedRegex(@"^(?:<(?<level>\d)>)?\[(?<dow>\w{3}) (?<mon>\w{3}) +(?<day>\d{1,2}) (?<time>\d{2}:\d{2}:\d{2}) (?<year>\d{4})\] (?<msg>.+)$", RegexOptions.CultureInvariant | RegexOptions.ExplicitCapture | RegexOptions.NonBacktracking)]
    private static partial Regex BuildHumanReadableRegex();

    private static readonly Regex MonotonicRegex = BuildMonotonicRegex();
    private static readonly Regex HumanReadableRegex = BuildHumanReadableRegex();
}
