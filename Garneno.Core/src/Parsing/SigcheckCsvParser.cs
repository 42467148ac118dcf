/*
 * Turns each line of a sigcheck CSV export into a LogLine, reading lines through
 * DecompressionHelper with an encoding chosen by EncodingDetector. The first non-blank line is
 * tested as a header: its delimiter is sniffed and ColumnMap locates the columns. If that test
 * fails, every line, header included, passes through as plain text. Otherwise each later row is
 * split, its fields joined into one display line, its Date parsed as UTC and its Verified and VT
 * detection fields mapped to a severity. IsHeaderMatch runs the same sniff-and-map test, so
 * detection and parsing accept the same headers.
 */
using System.Runtime.CompilerServices;
using System.Text;
using Garneno.Core.Compression;
using Garneno.Core.EncodingDetection;
using Garneno.Core.Models;

namespace Garneno.Core.Parsing;

/// <summary>
/// Parses <c>sigcheck -nobanner -csv -vt</c> output: one row per binary,
/// with <c>Path</c>, <c>Verified</c>, <c>Date</c>, <c>Publisher</c>,
/// <c>Description</c>, <c>File Version</c>, <c>VT detection</c>. The
/// <c>Verified</c> and <c>VT detection</c> fields are rendered as the row's
/// <see cref="Severity"/> by <see cref="MapSeverity"/>.
/// Header line may use comma or tab delimiters; tab wins when present.
/// </summary>
public sealed class SigcheckCsvParser : ILogParser
{
    /// <summary>
    /// Holds zero-based field indexes. Path, Verified and Date are fixed at 0, 1 and 2, while the
    /// other columns are found by name and stay -1 when absent, which FieldOrEmpty turns into an
    /// empty string.
    /// </summary>
    private sealed record ColumnMap(
        int Path,
        int Verified,
        int Date,
        int Publisher,
        int Description,
        int FileVersion,
        int VtDetection)
    {
        public static ColumnMap? TryCreate(string[] header)
        {
            // The header needs at least four columns, and the first three must be Path, Verified
            // and Date in that order, ignoring case and surrounding whitespace; a header such as
            // "Path,Date,Verified,Publisher" is rejected.
            if (header.Length < 4
                || !string.Equals(header[0].Trim(), "Path", StringComparison.OrdinalIgnoreCase)
                || !string.Equals(header[1].Trim(), "Verified", StringComparison.OrdinalIgnoreCase)
                || !string.Equals(header[2].Trim(), "Date", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
            // Publisher may sit at any position, but it is the only name-located column whose
            // absence rejects the header.
            var publisher = IndexOf(header, "Publisher");
            if (publisher < 0)
            {
                return null;
            }
            return new ColumnMap(
                Path: 0,
                Verified: 1,
                Date: 2,
                Publisher: publisher,
                Description: IndexOf(header, "Description"),
                FileVersion: IndexOf(header, "File Version"),
                VtDetection: IndexOf(header, "VT detection"));
        }

        /// <summary>
        /// Returns the first matching index, so for a duplicated column name the leftmost copy is
        /// used.
        /// </summary>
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

    /// <summary>
    /// Tried as exact formats with the invariant culture: time-first 12-hour and 24-hour forms,
    /// each with or without seconds, then date-first 12-hour forms and an ISO-style form.
    /// </summary>
    private static readonly string[] DateFormats =
    [
        "h:mm tt M/d/yyyy",
        "h:mm:ss tt M/d/yyyy",
        "H:mm M/d/yyyy",
        "H:mm:ss M/d/yyyy",
        "M/d/yyyy h:mm tt",
        "M/d/yyyy h:mm:ss tt",
        "yyyy-MM-dd HH:mm:ss"
    ];

    /// <inheritdoc />
    public string FormatToken => "sigcheck-csv";

    /// <inheritdoc />
    public IAsyncEnumerable<LogLine> ParseAsync(
        string path,
        Guid sourceId,
        CancellationToken cancellationToken = default)
    {
        // Validated here rather than in ParseAsyncCore, because an iterator method would defer the
        // exception until enumeration begins.
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        return ParseAsyncCore(path, sourceId, cancellationToken);
    }

    /// <summary>
    /// Returns <c>true</c> when the first line parses as a sigcheck CSV
    /// header. The detector calls this to pick this parser over the generic
    /// CSV branch.
    /// </summary>
    internal static bool IsHeaderMatch(string firstLine)
    {
        var delim = SniffDelimiter(firstLine);
        return ColumnMap.TryCreate(DelimitedLineSplitter.Split(firstLine, delim)) is not null;
    }

    /// <summary>
    /// A single tab anywhere in the header selects tab, otherwise comma, and that choice is reused
    /// for every data row.
    /// </summary>
    private static char SniffDelimiter(string headerLine) =>
        headerLine.Contains('\t', StringComparison.Ordinal) ? '\t' : ',';

    private static async IAsyncEnumerable<LogLine> ParseAsyncCore(
        string path,
        Guid sourceId,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // Counts every physical line, blank ones included, so each LogLine reference is the
        // one-based line number in the file.
        long lineNumber = 0;
        ColumnMap? map = null;
        var delimiter = ',';
        var headerConsumed = false;

        var encoding = EncodingDetector.DetectEncoding(path);
        await foreach (var line in DecompressionHelper.ReadLinesAsync(path, encoding, cancellationToken)
            .ConfigureAwait(false))
        {
            lineNumber++;
            if (string.IsNullOrWhiteSpace(line))
            {
                continue;
            }
            // Only the first non-blank line is tried as a header. If it fails, it falls through
            // and is yielded as passthrough, and because map stays null, all remaining lines pass
            // through too.
            if (!headerConsumed)
            {
                headerConsumed = true;
                delimiter = SniffDelimiter(line);
                map = ColumnMap.TryCreate(DelimitedLineSplitter.Split(line, delimiter));
                if (map is not null)
                {
                    continue;
                }
            }
            yield return map is null
                ? Passthrough(sourceId, lineNumber, line)
                : ParseDataLine(map, delimiter, sourceId, lineNumber, line);
            // Forces an asynchronous continuation after each yielded line, even when lines arrive
            // without waiting.
            await Task.Yield();
        }
    }

    private static LogLine Passthrough(Guid sourceId, long lineNumber, string raw) =>
        new(Ref: new(sourceId, lineNumber), Text: raw, TimestampUtc: null, TimestampRaw: null);

    private static LogLine ParseDataLine(ColumnMap map, char delimiter, Guid sourceId, long lineNumber, string raw)
    {
        var fields = DelimitedLineSplitter.Split(raw, delimiter);
        var path = FieldOrEmpty(fields, map.Path);
        var verified = FieldOrEmpty(fields, map.Verified);
        var dateRaw = FieldOrEmpty(fields, map.Date);
        var publisher = FieldOrEmpty(fields, map.Publisher);
        var description = FieldOrEmpty(fields, map.Description);
        var fileVersion = FieldOrEmpty(fields, map.FileVersion);
        var vt = FieldOrEmpty(fields, map.VtDetection);

        // A row with both Path and Verified empty, for example a short row with no fields before
        // Publisher, is kept as raw text with no timestamp or severity.
        if (path.Length == 0 && verified.Length == 0)
        {
            return Passthrough(sourceId, lineNumber, raw);
        }
        // An unparsable Date still keeps its raw text, while an empty or "n/a" Date yields neither
        // value.
        var (timestamp, rawTimestamp) = ParseTimestamp(dateRaw);
        return new LogLine(
            Ref: new(sourceId, lineNumber),
            Text: ComposeText(path, verified, publisher, description, fileVersion, vt),
            TimestampUtc: timestamp,
            TimestampRaw: rawTimestamp,
            Severity: MapSeverity(verified, vt),
            TemplateId: null);
    }

    /// <summary>
    /// Maps sigcheck <c>Verified</c> / <c>VT detection</c> to <see cref="Severity"/>.
    /// Positive <c>VT detection</c> always wins (<see cref="Severity.Error"/>).
    /// Otherwise: <c>Signed</c> → <see cref="Severity.Info"/>, a missing
    /// signature (any other non-empty value) → <see cref="Severity.Warn"/>,
    /// and empty / <c>n/a</c> → unset.
    /// </summary>
    public static Severity? MapSeverity(string verified, string vtDetection)
    {
        ArgumentNullException.ThrowIfNull(verified);
        ArgumentNullException.ThrowIfNull(vtDetection);
        // The VT result is checked first, so "Unsigned" with "3|70" gives Error, and so does an
        // empty Verified value.
        if (HasPositiveVtDetections(vtDetection))
        {
            return Severity.Error;
        }
        if (verified.Length == 0 || string.Equals(verified, "n/a", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        // Any other non-empty value, such as "Unsigned", maps to Warn.
        return string.Equals(verified, "Signed", StringComparison.OrdinalIgnoreCase)
            ? Severity.Info
            : Severity.Warn;
    }

    private static bool HasPositiveVtDetections(string vtDetection)
    {
        // <N>|<total>; a leading "0|" stays false.
        var slash = vtDetection.IndexOf('|', StringComparison.Ordinal);
        // For "5|72" the text before the pipe parses as 5, which gives true. "0|72", "|72", a
        // value with no pipe and " 5|72" all give false, because NumberStyles.None rejects spaces
        // and signs. A count too large for int also fails TryParse and gives false.
        return slash > 0
            && int.TryParse(
                vtDetection.AsSpan(0, slash),
                System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture,
                out var positives)
            && positives > 0;
    }

    /// <summary>
    /// Covers both absent columns (index -1) and short rows that end before the mapped column.
    /// </summary>
    private static string FieldOrEmpty(string[] fields, int index) =>
        index < 0 || index >= fields.Length ? string.Empty : fields[index];

    private static (DateTimeOffset? Parsed, string? Raw) ParseTimestamp(string dateText)
    {
        if (dateText.Length == 0 || string.Equals(dateText, "n/a", StringComparison.OrdinalIgnoreCase))
        {
            return (null, null);
        }
        // AssumeUniversal together with AdjustToUniversal reads the text as UTC, not local time,
        // so the parsed value is never shifted by the machine's time zone.
        if (DateTime.TryParseExact(
            dateText,
            DateFormats,
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AdjustToUniversal
                | System.Globalization.DateTimeStyles.AssumeUniversal,
            out var dt))
        {
            // SpecifyKind marks the value as UTC so the DateTimeOffset constructor accepts a zero
            // offset.
            return (new DateTimeOffset(DateTime.SpecifyKind(dt, DateTimeKind.Utc), TimeSpan.Zero), dateText);
        }
        return (null, dateText);
    }

    private static string ComposeText(
        string filePath,
        string verified,
        string publisher,
        string description,
        string fileVersion,
        string vtDetection)
    {
        // For example, path "C:\a.exe", "Signed", publisher "X", an empty description, version
        // "1.0" and VT "0|70" give "C:\a.exe: Signed | X | 1.0 | VT 0|70"; empty fields add no
        // separator.
        var sb = new StringBuilder(capacity: 128);
        sb.Append(filePath.Length > 0 ? filePath : "(no path)");
        if (verified.Length > 0)
        {
            sb.Append(": ").Append(verified);
        }
        AppendSegment(sb, publisher);
        AppendSegment(sb, description);
        AppendSegment(sb, fileVersion);
        if (vtDetection.Length > 0)
        {
            sb.Append(" | VT ").Append(vtDetection);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Skips empty values, so missing optional columns leave no doubled " | " separators.
    /// </summary>
    private static void AppendSegment(StringBuilder sb, string value)
    {
        if (value.Length > 0)
        {
            sb.Append(" | ").Append(value);
        }
    }
}
