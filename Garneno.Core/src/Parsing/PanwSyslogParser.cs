/*
 * Reads a log file, decompressed when needed, line by line and turns each comma-separated line
 * into a LogLine with a one-based line number, a UTC timestamp from the seventh field and a
 * severity from the first known token from the fifth field on. ParseAsync checks the path at once
 * and then hands off to an async iterator. Encoding is detected before the stream opens, though
 * the reader may still switch to one named by a byte order mark.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using Garneno.Core.EncodingDetection;
using Garneno.Core.Compression;
using Garneno.Core.Models;

namespace Garneno.Core.Parsing;

public sealed class PanwSyslogParser : ILogParser
{
    /// <summary>
    /// Zero-based, so this is the fourth field; ExtractEventType returns it as the event type.
    /// </summary>
    private const int TypeFieldIndex = 3;
    /// <summary>
    /// Zero-based seventh field, read as the generated time.
    /// </summary>
    private const int GeneratedTimeIndex = 6;

    public string FormatToken => "panw-syslog";

    public IAsyncEnumerable<LogLine> ParseAsync(string path, Guid sourceId, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        // The path check sits outside the iterator, so a blank path throws when ParseAsync is
        // called rather than on the first MoveNextAsync.
        return ParseAsyncCore(path, sourceId, cancellationToken);
    }

    public static LogLine ParseOne(Guid sourceId, long lineNumber, string raw)
    {
        ArgumentNullException.ThrowIfNull(raw);

        var fields = SplitCsv(raw);
        var (timestampUtc, timestampRaw) = ExtractTimestamp(fields);
        var severity = ExtractSeverity(fields);

        var lineRef = new LineRef(sourceId, lineNumber);
        return new LogLine(
            lineRef,
            raw,
            timestampUtc,
            timestampRaw,
            severity,
            TemplateId: null);
    }

    public static string? ExtractEventType(string raw)
    {
        ArgumentNullException.ThrowIfNull(raw);
        var fields = SplitCsv(raw);
        // A line with three or fewer fields has no index 3 and yields null.
        return fields.Length > TypeFieldIndex ? fields[TypeFieldIndex] : null;
    }

    private static async IAsyncEnumerable<LogLine> ParseAsyncCore(
        string path,
        Guid sourceId,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        var encoding = EncodingDetector.DetectEncoding(path);

        await using var stream = DecompressionHelper.OpenDecompressedStream(path);
        using (var reader = new StreamReader(stream, encoding, detectEncodingFromByteOrderMarks: true))
        {
            long lineNumber = 0;
            while (true)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var line = await reader.ReadLineAsync(cancellationToken).ConfigureAwait(false);
                if (line is null) break;
                // Incremented after the end-of-stream check, so the first line is numbered 1.
                lineNumber++;
                yield return ParseOne(sourceId, lineNumber, line);
            }
        }
    }

    private static (DateTimeOffset? Utc, string? Raw) ExtractTimestamp(string[] fields)
    {
        // A line split into six fields has indexes 0 to 5 only, so it gets neither a parsed nor a
        // raw timestamp.
        if (fields.Length <= GeneratedTimeIndex) return (null, null);

        var raw = fields[GeneratedTimeIndex];
        if (DateTime.TryParseExact(
                raw,
                new[] { "yyyy/MM/dd HH:mm:ss", "yyyy/MM/dd HH:mm" },
                CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                out var parsed))
        {
            // The parse styles read the text as UTC, and SpecifyKind makes that explicit so the
            // offset is zero. A value that matches neither format returns null for the raw text
            // too, as below.
            return (new DateTimeOffset(DateTime.SpecifyKind(parsed, DateTimeKind.Utc), TimeSpan.Zero), raw);
        }

        return (null, null);
    }

    private static Severity? ExtractSeverity(string[] fields)
    {
        // Scans from index 4, past the type field, and the leftmost match wins. A line with four
        // fields or fewer gets null.
        for (var i = 4; i < fields.Length; i++)
        {
            var value = MapSeverityToken(fields[i]);
            if (value is not null) return value;
        }

        return null;
    }

    private static Severity? MapSeverityToken(string token)
    {
        // Upper-casing makes the match case-insensitive, so "high" becomes "HIGH" and maps to
        // Warn. LOW, MEDIUM and NOTICE all map to Info.
        return token.ToUpperInvariant() switch
        {
            "INFORMATIONAL" or "INFORMATION" or "INFO" or "LOW" => Severity.Info,
            "MEDIUM" or "NOTICE" => Severity.Info,
            "HIGH" or "WARN" or "WARNING" => Severity.Warn,
            "CRITICAL" or "ERROR" => Severity.Error,
            _ => null
        };
    }

    /// <summary>
    /// Splits on every comma with no quote handling, so field indexes count commas.
    /// </summary>
    private static string[] SplitCsv(string line)
    {
        return line.Split(',');
    }
}
