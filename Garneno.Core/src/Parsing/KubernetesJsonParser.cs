/*
 * Turns each line of a possibly compressed file into a LogLine by reading Kubernetes container-log
 * JSON rows, and drops lines that are blank, are not JSON objects or lack usable fields.
 * ParseAsync checks the path and hands off to an async iterator that streams lines from
 * DecompressionHelper and passes each one through ParseOne, which callers can also use on a single
 * line. The stream name becomes the severity, and the time text becomes an optional UTC timestamp.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Garneno.Core.Compression;
using Garneno.Core.Models;

namespace Garneno.Core.Parsing;

/// <summary>
/// Parses Kubernetes JSON Lines container logs. Each row is <c>{"log":"…","stream":"stdout|stderr","time":"RFC3339Nano"}</c>.
/// </summary>
public sealed class KubernetesJsonParser : ILogParser
{
    /// <summary>
    /// Comments are skipped and a trailing comma is accepted, so {"log":"x","time":"t",} still
    /// parses.
    /// </summary>
    private static readonly JsonDocumentOptions DocOpts = new()
    {
        CommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true
    };

    /// <inheritdoc />
    public string FormatToken => "k8s-json";

    /// <inheritdoc />
    public IAsyncEnumerable<LogLine> ParseAsync(
        string path,
        Guid sourceId,
        CancellationToken cancellationToken = default)
    {
        // The path is checked here, outside the iterator, so a bad path throws on the call itself
        // rather than on first enumeration.
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        return ParseAsyncCore(path, sourceId, cancellationToken);
    }

    private static async IAsyncEnumerable<LogLine> ParseAsyncCore(
        string path,
        Guid sourceId,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        var lineNumber = 0L;
        await foreach (var raw in DecompressionHelper.ReadLinesAsync(path, cancellationToken).ConfigureAwait(false))
        {
            // The count goes up before parsing, so skipped lines still use a number and the
            // numbers stay file positions.
            lineNumber++;
            var line = ParseOne(sourceId, lineNumber, raw);
            if (line is not null)
            {
                yield return line;
            }
        }
    }

    /// <summary>
    /// Parses a single already-extracted line of text. Returns <c>null</c> when the line is not a valid K8s JSON log entry.
    /// </summary>
    public static LogLine? ParseOne(Guid sourceId, long lineNumber, string rawLine)
    {
        if (string.IsNullOrWhiteSpace(rawLine))
        {
            return null;
        }

        JsonDocument doc;
        try
        {
            doc = JsonDocument.Parse(rawLine, DocOpts);
        }
        catch (JsonException)
        {
            // Malformed JSON yields no entry instead of ending the whole stream.
            return null;
        }

        // JsonDocument holds pooled buffers, and disposing it returns them once the needed strings
        // have been copied out.
        using (doc)
        {
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                return null;
            }

            if (!root.TryGetProperty("log", out var logProp) ||
                !root.TryGetProperty("time", out var timeProp))
            {
                return null;
            }

            // GetString throws when the property is not a JSON string or null, so a row whose
            // "log", "time" or "stream" holds any other kind is dropped.
            if (logProp.ValueKind is not (JsonValueKind.String or JsonValueKind.Null) ||
                timeProp.ValueKind is not (JsonValueKind.String or JsonValueKind.Null))
            {
                return null;
            }

            // A JSON null log or time becomes an empty string, and an empty time later gives no
            // timestamp.
            var logRaw = logProp.GetString() ?? string.Empty;
            var timeRaw = timeProp.GetString() ?? string.Empty;
            string? stream = null;
            if (root.TryGetProperty("stream", out var streamProp))
            {
                if (streamProp.ValueKind is not (JsonValueKind.String or JsonValueKind.Null))
                {
                    return null;
                }

                stream = streamProp.GetString();
            }

            // The raw time text is kept next to the parsed value, so a row whose time fails to
            // parse still shows it; trailing CR and LF are trimmed, so "boom\r\n" becomes "boom".
            return new LogLine(
                new LineRef(sourceId, lineNumber),
                logRaw.TrimEnd('\n', '\r'),
                TryParseTimestamp(timeRaw),
                timeRaw,
                MapSeverity(stream),
                null);
        }
    }

    /// <summary>
    /// Maps the K8s <c>stream</c> field to <see cref="Severity"/>.
    /// </summary>
    public static Severity MapSeverity(string? stream)
    {
        // The match is exact and case-sensitive: only "stderr" gives Warn, while "STDERR", a
        // missing stream or null all give Info.
        return string.Equals(stream, "stderr", StringComparison.Ordinal)
            ? Severity.Warn
            : Severity.Info;
    }

    private static DateTimeOffset? TryParseTimestamp(string timeRaw)
    {
        if (string.IsNullOrEmpty(timeRaw))
        {
            return null;
        }

        // Text without an offset is taken as UTC, and text with one is moved to UTC, so 10:00 at
        // +02:00 becomes 08:00 at offset zero; text that fails to parse gives null.
        return DateTimeOffset.TryParse(
            timeRaw,
            CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
            out var dto)
            ? dto
            : null;
    }
}
