using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Garneno.Core.Compression;
using Garneno.Core.EncodingDetection;
using Garneno.Core.Models;

namespace Garneno.Core.Parsing;

/// <summary>
/// Format-specific parser for Sysinternals Autoruns CSV exports (audit-autostarts.md §2.1).
/// It reads an <c>autorunsc.exe -accepteula -a * -c -s</c> export: <b>a
/// header row followed by data rows</b>, <b>comma</b> delimited with <b>tab auto-detected
/// defensively</b> (<c>autorunsc -t</c>), decoded with the detected encoding.
/// <para>
/// Column order varies by Autoruns version, so columns are bound <b>by name</b> from the
/// header row (<see cref="ColumnMap"/>) — never by fixed index. A missing critical column
/// (<c>Entry Location</c>/<c>Entry</c>/<c>Enabled</c>/<c>Image Path</c>) or a non-Autoruns
/// header falls back to plain pass-through lines — never a throw.
/// </para>
/// <para>
/// Severity mirrors the §2.2 badge bands (disabled ⇒ Debug, every-day row ⇒ Info,
/// "(Not verified)" signer or a missing image ⇒ Warn). <b>Bands only, not literal
/// backgrounds</b> — the row banding consumes <see cref="LogLine.Severity"/> and maps it to a
/// theme token.
/// </para>
/// </summary>
public sealed class AutorunsCsvParser : ILogParser
{
    // The autorunsc time format plus a couple of invariant fallbacks for older autorunsc
    // builds / re-saved exports.
    private static readonly string[] TimeFormats =
    [
        "yyyyMMdd-HHmmss",
        "M/d/yyyy h:mm:ss tt",
        "M/d/yyyy h:mm tt",
        "M/d/yyyy H:mm:ss",
        "yyyy-MM-dd HH:mm:ss",
    ];

    /// <summary>Stable pipeline name (audit-autostarts.md §2.1 / the dispatcher).</summary>
    public string FormatToken => "autoruns-csv";

    /// <inheritdoc />
    public IAsyncEnumerable<LogLine> ParseAsync(
        string path,
        Guid sourceId,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        return ParseAsyncCore(path, sourceId, cancellationToken);
    }

    // ----- Header match (the pipeline's connected dispatcher calls this) ---------------

    /// <summary>
    /// True when <paramref name="firstLine"/> is an Autoruns header — at minimum
    /// <c>Entry Location</c>, <c>Entry</c>, <c>Enabled</c> and <c>Image Path</c> columns are
    /// present (By-name scan). Empty/malformed headers do not match.
    /// </summary>
    internal static bool IsHeaderMatch(string firstLine)
    {
        var delimiter = SniffDelimiter(firstLine);
        var columns = AutorunsCsvParser.ColumnMap.TryCreate(
            DelimitedLineSplitter.Split(firstLine, delimiter));
        return columns is not null;
    }

    /// <summary>
    /// Tolerant tab detection: <c>autorunsc -t</c> exports tab-separated, so a header
    /// containing a tab selects tab; otherwise comma.
    /// </summary>
    private static char SniffDelimiter(string headerLine)
    {
        return headerLine.Contains('\t', StringComparison.Ordinal) ? '\t' : ',';
    }

    // ----- Parse loop -------------------------------------------------------------------

    private static async IAsyncEnumerable<LogLine> ParseAsyncCore(
        string path,
        Guid sourceId,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        long lineNumber = 0;
        AutorunsCsvParser.ColumnMap? columns = null;
        char delimiter = ',';
        var headerSeen = false;

        var encoding = EncodingDetector.DetectEncoding(path);

        await foreach (var line in DecompressionHelper
            .ReadLinesAsync(path, encoding, cancellationToken)
            .ConfigureAwait(false))
        {
            lineNumber++;

            if (string.IsNullOrWhiteSpace(line))
            {
                continue;
            }

            if (!headerSeen)
            {
                headerSeen = true;
                delimiter = SniffDelimiter(line);
                columns = ColumnMap.TryCreate(DelimitedLineSplitter.Split(line, delimiter));
                if (columns is not null)
                {
                    continue;
                }
            }

            if (columns is null)
            {
                // Non-Autoruns content: lossless pass-through (audit-autostarts.md §2.1).
                yield return Passthrough(sourceId, lineNumber, line);
                await Task.Yield();
                continue;
            }

            var parsed = ParseDataLine(columns, delimiter, sourceId, lineNumber, line);
            if (parsed is not null)
            {
                yield return parsed;
            }

            await Task.Yield();
        }
    }

    private static LogLine Passthrough(Guid sourceId, long lineNumber, string raw)
    {
        return new LogLine(
            new LineRef(sourceId, lineNumber),
            raw,
            null,
            null,
            null);
    }

    /// <summary>Builds the single consolidated row (audit-autostarts.md §2.2).</summary>
    private static LogLine? ParseDataLine(
        ColumnMap columns,
        char delimiter,
        Guid sourceId,
        long lineNumber,
        string raw)
    {
        var fields = DelimitedLineSplitter.Split(raw, delimiter);
        var entry = FieldOrEmpty(fields, columns.Entry);
        var location = FieldOrEmpty(fields, columns.EntryLocation);
        var enabled = FieldOrEmpty(fields, columns.Enabled);
        var description = FieldOrEmpty(fields, columns.Description);
        var signer = FieldOrEmpty(fields, columns.Signer);
        var imagePath = FieldOrEmpty(fields, columns.ImagePath);
        var launchString = FieldOrEmpty(fields, columns.LaunchString);
        var rawTime = FieldOrEmpty(fields, columns.Time);

        // A row without entry, image path and launch string carries no autostart; skip it
        // rather than emit a blank row.
        if (entry.Length == 0 && imagePath.Length == 0 && launchString.Length == 0)
        {
            return null;
        }

        var (timestamp, timeToken) = ParseTimestamp(rawTime);
        var severity = MapSeverity(enabled, signer, imagePath);
        var text = ComposeText(entry, enabled, location, description, signer, imagePath, launchString);

        return new LogLine(new LineRef(sourceId, lineNumber), text, timestamp, timeToken, severity);
    }

    /// <summary>Severity banding (audit-autostarts.md §2.2). The order is load-bearing.</summary>
    public static Severity MapSeverity(string enabled, string signer, string imagePath)
    {
        ArgumentNullException.ThrowIfNull(enabled);
        ArgumentNullException.ThrowIfNull(signer);
        ArgumentNullException.ThrowIfNull(imagePath);

        // A "(Not verified)" signer or a missing image file falls into this band; the prefix
        // check mirrors Autoruns' own wording (signer text can carry a trailing detail).
        if (signer.StartsWith("(Not verified)", StringComparison.OrdinalIgnoreCase)
            || imagePath.Contains("File not found", StringComparison.OrdinalIgnoreCase))
        {
            return Severity.Warn;
        }

        if (!string.Equals(enabled, "disabled", StringComparison.OrdinalIgnoreCase))
        {
            return Severity.Info;
        }

        return Severity.Debug;
    }

    private static string FieldOrEmpty(string[] fields, int index)
    {
        return index >= 0 && index < fields.Length ? fields[index] : string.Empty;
    }

    private static (DateTimeOffset? Timestamp, string? TimeToken) ParseTimestamp(string timeText)
    {
        if (timeText.Length == 0)
        {
            return (null, null);
        }

        if (DateTime.TryParseExact(
                timeText,
                TimeFormats,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
                out var utc))
        {
            return (new DateTimeOffset(
                DateTime.SpecifyKind(utc, DateTimeKind.Utc),
                TimeSpan.Zero), timeText);
        }

        return (null, timeText);
    }

    private static string ComposeText(
        string entry,
        string enabled,
        string entryLocation,
        string description,
        string signer,
        string imagePath,
        string launchString)
    {
        var sb = new StringBuilder(capacity: 128);
        sb.Append(entry.Length > 0 ? entry : "(unnamed entry)");

        if (string.Equals(enabled, "disabled", StringComparison.OrdinalIgnoreCase))
        {
            sb.Append(" (disabled)");
        }

        AppendSegment(sb, entryLocation);
        AppendSegment(sb, description);
        AppendSegment(sb, signer);
        AppendSegment(sb, imagePath);
        AppendSegment(sb, launchString);

        return sb.ToString();
    }

    private static void AppendSegment(StringBuilder sb, string value)
    {
        if (value.Length > 0)
        {
            sb.Append(" | ").Append(value);
        }
    }

    /// <summary>
    /// Column indexes resolved by name from the header row (by-name binding contract:
    /// Autoruns columns can be reordered between versions).
    /// </summary>
    private sealed record ColumnMap(
        int Time,
        int EntryLocation,
        int Entry,
        int Enabled,
        int Description,
        int Signer,
        int ImagePath,
        int LaunchString)
    {
        public static ColumnMap? TryCreate(string[] header)
        {
            var time = IndexOf(header, "Time");
            var location = IndexOf(header, "Entry Location");
            var entry = IndexOf(header, "Entry");
            var enabled = IndexOf(header, "Enabled");
            var description = IndexOf(header, "Description");
            var imagePath = IndexOf(header, "Image Path");
            var launch = IndexOf(header, "Launch String");
            var signer = IndexOf(header, "Signer");
            if (signer < 0)
            {
                signer = IndexOf(header, "Publisher");
            }

            if (signer < 0)
            {
                signer = IndexOf(header, "Company");
            }

            // The minimum autostart row: where it sits, what it is, whether it is enabled,
            // what it runs.
            if (location < 0 || entry < 0 || enabled < 0 || imagePath < 0)
            {
                return null;
            }

            return new ColumnMap(time, location, entry, enabled, description, signer, imagePath, launch);
        }

        private static int IndexOf(string[] header, string name)
        {
            for (var i = 0; i < header.Length; i++)
            {
                if (string.Equals(header[i].Trim(), name, StringComparison.OrdinalIgnoreCase))
                {
                    return i;
                }
            }

            return -1;
        }
    }
}
