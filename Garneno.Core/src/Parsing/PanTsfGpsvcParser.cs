using System.Runtime.CompilerServices;
using System.Text.Json;
using Garneno.Core.Compression;
using Garneno.Core.EncodingDetection;
using Garneno.Core.Models;

namespace Garneno.Core.Parsing;

/// <summary>
/// Palo Alto GlobalProtect user-service (<c>PanGPS.log</c>) parser. Each line is
/// expected to be a structured JSON logger entry such as
/// <c>{"level":"debug","time":"2026-01-13T11:02:32.092-07:00","file":"privileges.go:155","message":"..."}</c>.
/// Timestamps include a local UTC offset (e.g. <c>-07:00</c>); they are normalised
/// to UTC so cross-source sorts behave correctly. Non-JSON lines are carried
/// through as <c>Unparsed</c> with the raw text kept unchanged.
/// </summary>
public sealed class PanTsfGpsvcParser : ILogParser
{
    public string FormatToken => "pan-tsf-gpsvc";

    public IAsyncEnumerable<LogLine> ParseAsync(string path, Guid sourceId, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        // Validation sits outside the iterator so a bad path throws when this is called, not on
        // first enumeration.
        return ParseAsyncCore(path, sourceId, cancellationToken);
    }

    /// <summary>
    /// Parses a single JSON Lines body into a <see cref="LogLine"/>. Falls back to an
    /// <c>Unparsed</c> envelope (with the original <paramref name="raw"/> text) when
    /// the body does not start with <c>{</c>, is not valid JSON, or holds a time or level that is
    /// not a string.
    /// </summary>
    public static LogLine ParseOne(Guid sourceId, long lineNumber, string raw)
    {
        ArgumentNullException.ThrowIfNull(raw);

        // The cheap first-character check avoids exception-driven parsing for plain-text lines; a
        // line with leading whitespace before the brace is also kept unparsed.
        if (raw.Length == 0 || raw[0] != '{')
        {
            return Unparsed(sourceId, lineNumber, raw);
        }

        try
        {
            using var document = JsonDocument.Parse(raw);
            var root = document.RootElement;

            string? timestampRaw = root.TryGetProperty("time", out var timeEl) ? timeEl.GetString() : null;
            DateTimeOffset? timestamp = null;
            // A missing or unparseable time leaves Timestamp null, but the original text is still
            // kept in TimestampRaw.
            if (timestampRaw is not null &&
                DateTimeOffset.TryParse(timestampRaw, null, System.Globalization.DateTimeStyles.RoundtripKind, out var parsed))
            {
                // Offsets are normalised to UTC, so 11:02:32.092-07:00 becomes 18:02:32.092+00:00.
                timestamp = parsed.ToUniversalTime();
            }

            Severity? severity = root.TryGetProperty("level", out var levelEl)
                ? MapLevel(levelEl.GetString())
                : null;

            return new LogLine(
                Ref: new LineRef(sourceId, lineNumber),
                Text: raw,
                TimestampUtc: timestamp,
                TimestampRaw: timestampRaw,
                Severity: severity);
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException)
        {
            return Unparsed(sourceId, lineNumber, raw);
        }
    }

    /// <summary>
    /// Maps GlobalProtect's lowercase logger level text onto the canonical ladder.
    /// Unknown levels return <c>null</c>.
    /// </summary>
    private static Severity? MapLevel(string? level) => level switch
    {
        "trace" => Severity.Trace,
        "debug" => Severity.Debug,
        "info" => Severity.Info,
        "warn" or "warning" => Severity.Warn,
        "error" => Severity.Error,
        "fatal" or "panic" => Severity.Critical,
        _ => null,
    };

    private static LogLine Unparsed(Guid sourceId, long lineNumber, string raw) =>
        new(
            Ref: new LineRef(sourceId, lineNumber),
            Text: raw,
            TimestampUtc: null,
            TimestampRaw: null,
            Severity: null);

    private static async IAsyncEnumerable<LogLine> ParseAsyncCore(
        string path,
        Guid sourceId,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        var encoding = EncodingDetector.DetectEncoding(path);
        await using var raw = DecompressionHelper.OpenDecompressedStream(path);
        // A byte order mark, when present, overrides the detected encoding.
        using var reader = new StreamReader(raw, encoding, detectEncodingFromByteOrderMarks: true);

        long lineNumber = 0L;
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var line = await reader.ReadLineAsync(cancellationToken).ConfigureAwait(false);
            if (line is null)
            {
                break;
            }

            // The counter advances before the empty-line check, so skipped blank lines still use
            // up a number and every record keeps its 1-based physical line position.
            lineNumber++;

            if (line.Length == 0)
            {
                continue;
            }

            yield return ParseOne(sourceId, lineNumber, line);
        }
    }
}
