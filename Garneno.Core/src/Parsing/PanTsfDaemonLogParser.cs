using System.Globalization;
using System.Runtime.CompilerServices;
using Garneno.Core.Compression;
using Garneno.Core.EncodingDetection;
using Garneno.Core.Models;

namespace Garneno.Core.Parsing;

/// <summary>
/// Parser for Palo Alto Networks TSF daemon logs, e.g.
/// <c>pan_logd.log</c>, <c>sysd.log</c>, <c>devsrvr.debug</c>, <c>pan_dht.log</c>.
/// </summary>
/// <remarks>
/// Every line in these logs starts with a fixed-width ISO-8601 timestamp with
/// millisecond precision and a four-digit UTC offset, e.g.
/// <c>2026-02-28 22:27:17.577 +0000 ...daemon body...</c>. There is no syslog
/// PRI prefix.
///
/// Lines are streamed one at a time. Multi-line stack traces, if any appear,
/// are emitted as discrete lines without severity tagging.
/// </remarks>
public sealed class PanTsfDaemonLogParser : ILogParser
{
    private const int TimestampPrefixLength = 30;

    public string FormatToken => "pan-tsf-daemon";

    public IAsyncEnumerable<LogLine> ParseAsync(
        string path,
        Guid sourceId,
        CancellationToken cancellationToken = default)
    {
        // This check throws before any enumeration starts. The iterator body in ParseAsyncCore
        // only runs once the caller begins enumerating.
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        return ParseAsyncCore(path, sourceId, cancellationToken);
    }

    /// <summary>
    /// Constructs a single <see cref="LogLine"/> from a raw log line, filling
    /// in <see cref="LogLine.TimestampUtc"/> and <see cref="LogLine.TimestampRaw"/>
    /// from the leading timestamp where present.
    /// </summary>
    /// <remarks>
    /// If the line does not match the expected prefix shape, both values are
    /// left empty and only the raw text is kept.
    /// </remarks>
    public static LogLine ParseOne(Guid sourceId, long lineNumber, string raw)
    {
        ArgumentNullException.ThrowIfNull(raw);

        var (timestamp, timestampRaw) = TryExtractTimestamp(raw);
        return new LogLine(
            Ref: new LineRef(sourceId, lineNumber),
            Text: raw,
            TimestampUtc: timestamp,
            TimestampRaw: timestampRaw);
    }

    /// <summary>
    /// Attempts to extract the leading timestamp from a TSF line. Exposed for
    /// testing.
    /// </summary>
    public static (DateTimeOffset? Timestamp, string? TimestampRaw) TryExtractTimestamp(string raw)
    {
        if (!HasTimestampPrefix(raw))
        {
            return (null, null);
        }

        // Example prefix: "2026-02-28 22:27:17.577 +0000"
        var prefix = raw[..(TimestampPrefixLength - 1)];
        // Characters 0 to 22 are the date, time and milliseconds; index 23 is the separating space
        // and is dropped here and re-added below.
        var preOffset = raw[..23]; // "2026-02-28 22:27:17.577"
        // The "zzz" format expects a colon inside the offset, so "-0530" is rewritten as "-05:30"
        // before parsing.
        var offsetToken = $"{raw[24]}{raw[25]}{raw[26]}:{raw[27]}{raw[28]}"; // "+0000" -> "+00:00"
        var normalized = preOffset + " " + offsetToken;

        if (!DateTimeOffset.TryParseExact(
                normalized,
                "yyyy-MM-dd HH:mm:ss.fff zzz",
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out var parsed))
        {
            // The prefix has the right shape but is not a real date or time, such as month 13 or
            // hour 25. The prefix text is still returned as the raw timestamp, with no parsed value.
            return (null, prefix);
        }

        // The parsed value is normalized to UTC. For example, "22:27:17.577 -0500" becomes
        // 03:27:17.577 on the next day.
        return (parsed.ToUniversalTime(), prefix);
    }

    /// <summary>
    /// Returns <see langword="true"/> if <paramref name="line"/> begins with
    /// a TSF-style ISO-8601 prefix (<c>yyyy-MM-dd HH:mm:ss.fff ±HHmm</c>)
    /// followed by a space.
    /// </summary>
    public static bool HasTimestampPrefix(string line)
    {
        // Thirty characters is the minimum length because the check below also requires a space at
        // index 29. A line that is only a timestamp, with nothing after it, does not match.
        if (line.Length < TimestampPrefixLength)
        {
            return false;
        }

        // This is only a shape check. Digit ranges such as month or hour limits are left to
        // TryParseExact.
        return char.IsAsciiDigit(line[0]) && char.IsAsciiDigit(line[1]) && char.IsAsciiDigit(line[2]) && char.IsAsciiDigit(line[3])
               && line[4] == '-'
               && char.IsAsciiDigit(line[5]) && char.IsAsciiDigit(line[6])
               && line[7] == '-'
               && char.IsAsciiDigit(line[8]) && char.IsAsciiDigit(line[9])
               && line[10] == ' '
               && char.IsAsciiDigit(line[11]) && char.IsAsciiDigit(line[12])
               && line[13] == ':'
               && char.IsAsciiDigit(line[14]) && char.IsAsciiDigit(line[15])
               && line[16] == ':'
               && char.IsAsciiDigit(line[17]) && char.IsAsciiDigit(line[18])
               && line[19] == '.'
               && char.IsAsciiDigit(line[20]) && char.IsAsciiDigit(line[21]) && char.IsAsciiDigit(line[22])
               && line[23] == ' '
               && (line[24] == '+' || line[24] == '-')
               && char.IsAsciiDigit(line[25]) && char.IsAsciiDigit(line[26]) && char.IsAsciiDigit(line[27]) && char.IsAsciiDigit(line[28])
               && line[29] == ' ';
    }

    private static async IAsyncEnumerable<LogLine> ParseAsyncCore(
        string path,
        Guid sourceId,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        var encoding = EncodingDetector.DetectEncoding(path);

        await using var fileStream = DecompressionHelper.OpenDecompressedStream(path);
        // A byte order mark in the stream takes precedence over the detected encoding.
        using var reader = new StreamReader(fileStream, encoding, detectEncodingFromByteOrderMarks: true);

        long lineNumber = 0;
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var raw = await reader.ReadLineAsync(cancellationToken).ConfigureAwait(false);
            if (raw is null)
            {
                yield break;
            }

            lineNumber++;
            // A line of only whitespace is not empty here, so it is parsed and returned with no
            // timestamp.
            if (raw.Length == 0)
            {
                // Blank lines carry no structure but still advance the line
                // counter so LineRef remains a 1-based file coordinate.
                continue;
            }

            yield return ParseOne(sourceId, lineNumber, raw);
        }
    }
}
