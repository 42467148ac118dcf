using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using Garneno.Core.Compression;
using Garneno.Core.EncodingDetection;
using Garneno.Core.Models;

namespace Garneno.Core.Parsing;

/// <summary>
/// Lossless parser for ProcMon CSV event dumps (ADR-016).
/// </summary>
/// <remarks>
/// <para><b>CSV is a second-class export format — no binary .pml decoding
/// is attempted here (ADR-016 §2).</b> ProcMon CSVs split a single event
/// across parallel columns (Time of Day / Process Name / PID / Operation /
/// Path / Result / Detail) that need no decoding. The proprietary <c>.pml</c>
/// binary container (compressed, per-struct paged, version-sensitive) is
/// explicitly out of scope and not attempted by this slice.</para>
/// <para>The parser reads the header row to locate the <c>Time of Day</c> /
/// <c>Process Name</c> / <c>PID</c> / <c>Operation</c> / <c>Path</c> /
/// <c>Result</c> / <c>Detail</c> columns, then re-joins them into LogLine.Text
/// as <c>"Process (PID) Operation Path => Result | Detail"</c> (e.g.
/// <c>"cmd.exe (862) SetBasicInformationFile C:\Windows\System32
/// => SUCCESS | Creation Time: ..., LastAccessTime: ..."</c>). Timestamps are
/// parsed as UTC from a fixed list of date-bearing formats; time text that
/// matches none of them keeps only its raw form in TimestampText.
/// </para>
/// <para>No <c>global using</c> is added (per-file-usings rule, ADR-009).</para>
/// </remarks>
public sealed class ProcmonCsvParser : ILogParser
{
    /// <inheritdoc />
    public string FormatToken => "procmon-csv";

    /// <summary>
    /// Streams every line of a ProcMon CSV as a <see cref="LogLine"/> via the
    /// production decompression stream (ADR-003) — no whole-file load.
    /// </summary>
    public IAsyncEnumerable<LogLine> ParseAsync(
        string path,
        Guid sourceId,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        return ParseAsyncCore(path, sourceId, cancellationToken);
    }

    internal static bool IsHeaderMatch(string firstLine)
    {
        // The header is split with the same comma splitter as data rows, so quoted header fields
        // are located exactly as their data cells will be.
        var header = DelimitedLineSplitter.Split(firstLine, ',');
        var map = ColumnMap.TryCreate(header);
        // TryCreate already requires Process Name, Operation and Result. Sniffing also demands
        // Path, so a header without it is not claimed even though ParseAsync would still accept
        // the file.
        if (map is null || map.Path < 0)
        {
            return false;
        }

        // An event-stream dump carries a ProcMon time column — `Time of
        // Day` (a bare clock), `Date & Time` (absolute date + time) or
        // `Relative Time` (a duration since trace start). At least one of
        // them must be present for the header to sniff as a ProcMon CSV.
        return map.TimeOfDay >= 0
            || map.DateAndTime >= 0
            || HasHeaderField(header, "Relative Time");
    }

    /// <summary>
    /// True when <paramref name="header"/> contains a field equal (trimmed,
    /// OrdinalIgnoreCase) to <paramref name="name"/> — used only to detect the
    /// `Relative Time` marker; column SLOTS are located by
    /// <see cref="ColumnMap.TryCreate"/>, which ignores unknown columns.
    /// </summary>
    private static bool HasHeaderField(string[] header, string name)
    {
        foreach (var field in header)
        {
            if (string.Equals(field.Trim(), name, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Maps a ProcMon "Result" string to a Garneno Severity
    /// (do NOT mirror the export's warning highlighting; re-derive from the
    /// semantic event data). Errors → Error, benign-but-notable / lock /
    /// delete / full-disk conditions → Warn, routine probes / end-of-stream /
    /// buffer-sizing / reparse → Debug, SUCCESS → Info, anything else → null.
    /// </summary>
    public static Severity? MapResultSeverity(string result)
    {
        ArgumentNullException.ThrowIfNull(result);

        if (result.Length == 0)
        {
            return null;
        }

        // SUCCESS is checked before the three sets, so it maps to Info even if it were added to
        // one of them.
        if (string.Equals(result, "SUCCESS", StringComparison.OrdinalIgnoreCase))
        {
            return Severity.Info;
        }

        if (ErrorResults.Contains(result))
        {
            return Severity.Error;
        }

        if (WarnResults.Contains(result))
        {
            return Severity.Warn;
        }

        if (RoutineResults.Contains(result))
        {
            return Severity.Debug;
        }

        // Unknown results give null rather than a guessed level, so a result code outside the
        // lists never raises or lowers a row's severity.
        return null;
    }

    private static async IAsyncEnumerable<LogLine> ParseAsyncCore(
        string path,
        Guid sourceId,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // Detect the encoding once per Parse invocation and pass the result
        // through to ReadLinesAsync rather than letting the latter re-derive
        // it.
        var encoding = EncodingDetector.DetectEncoding(path);

        long lineNumber = 0;
        ColumnMap? map = null;
        var headerSeen = false;

        // Lines arrive one at a time, so a large dump is never held in memory whole. lineNumber
        // counts blank lines too, so LineRef matches the physical line in the file.
        await foreach (var raw in DecompressionHelper.ReadLinesAsync(path, encoding, cancellationToken).ConfigureAwait(false))
        {
            lineNumber++;

            if (string.IsNullOrWhiteSpace(raw))
            {
                continue;
            }

            if (!headerSeen)
            {
                // Only the first non-blank line is tried as a header. If it fails, map stays null
                // and every later line is passed through raw, with no retry on a later line.
                headerSeen = true;
                map = ColumnMap.TryCreate(DelimitedLineSplitter.Split(raw, ','));

                // The header line is not an event row — skip it. (If it wasn't
                // a recognisable header, fall through to a passthrough row so
                // nothing is dropped.)
                if (map is not null)
                {
                    continue;
                }
            }

            // Once a header is seen, every row keeps that header's column slots, even if the row
            // has more or fewer fields.
            yield return map is null
                ? Passthrough(sourceId, lineNumber, raw)
                : ParseDataLine(map, sourceId, lineNumber, raw);
        }
    }

    private static LogLine Passthrough(Guid sourceId, long lineNumber, string raw)
    {
        return new LogLine(
            new LineRef(sourceId, lineNumber),
            raw,
            TimestampUtc: null,
            TimestampRaw: null,
            Severity: null,
            TemplateId: null);
    }

    private static LogLine ParseDataLine(ColumnMap map, Guid sourceId, long lineNumber, string raw)
    {
        // Rows shorter than the header are tolerated. FieldOrEmpty turns missing trailing cells
        // into empty strings instead of throwing.
        var fields = DelimitedLineSplitter.Split(raw, ',');

        var process = FieldOrEmpty(fields, map.ProcessName);
        var pid = FieldOrEmpty(fields, map.Pid);
        var operation = FieldOrEmpty(fields, map.Operation);
        var path = FieldOrEmpty(fields, map.Path);
        var result = FieldOrEmpty(fields, map.Result);
        var detail = FieldOrEmpty(fields, map.Detail);

        // `Date & Time` (absolute date + time, e.g. "10/10/2025 8:16:00 PM")
        // when present; else `Time of Day` (a bare clock).
        var timeText = map.DateAndTime >= 0
            ? FieldOrEmpty(fields, map.DateAndTime)
            : FieldOrEmpty(fields, map.TimeOfDay);

        // Shape autonomy: a row must carry at least one Process
        // Monitor column (Process Name / Operation / Result) to be treated as
        // a structured Procmon event. A row that does not (e.g. a row whose
        // every recognised column is empty, or a row from a dump shape this
        // parser does not recognise) passes through RAW so its payload stays
        // verbatim-loadable — per the "never smash structured
        // logs into one format" and "must not crash; either parse correctly
        // or load as raw/plain rather than crash, and never produce a quietly
        // wrong parse" acceptance criteria.
        if (process.Length == 0 && operation.Length == 0 && result.Length == 0)
        {
            return Passthrough(sourceId, lineNumber, raw);
        }

        var (timestamp, timestampText) = ParseTimestamp(timeText);

        var text = ComposeText(process, pid, operation, path, result, detail);

        return new LogLine(
            new LineRef(sourceId, lineNumber),
            text,
            timestamp,
            timestampText,
            MapResultSeverity(result),
            TemplateId: null);
    }

    private static string FieldOrEmpty(string[] fields, int index)
    {
        // A slot of -1 marks a column absent from the header, such as optional PID, Path or
        // Detail. This check also covers short rows.
        if (index < 0 || index >= fields.Length)
        {
            return string.Empty;
        }

        return fields[index];
    }

    private static (DateTimeOffset? Timestamp, string? TimestampText) ParseTimestamp(string timeText)
    {
        if (timeText.Length == 0)
        {
            return (null, null);
        }

        if (DateTime.TryParseExact(
            timeText,
            DateBearingFormats,
            CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
            out var dateTime))
        {
            // AdjustToUniversal already yields a UTC kind. SpecifyKind makes that explicit,
            // because the DateTimeOffset constructor throws when a non-UTC kind is paired with a
            // zero offset.
            var utc = DateTime.SpecifyKind(dateTime, DateTimeKind.Utc);
            // The raw text is kept even on success, so the timestamp can be shown exactly as
            // exported.
            return (new DateTimeOffset(utc, TimeSpan.Zero), timeText);
        }

        // Unparseable time text → no parsed timestamp, but the raw text is
        // still surfaced on each LogLine's TimestampText.
        return (null, timeText);
    }

    /// <summary>
    /// Composes the searchable display text as
    /// <c>"Process (PID) Operation Path => Result | Detail"</c>, eliding any
    /// empty segment (and its surrounding separator).
    /// </summary>
    internal static string ComposeText(string process, string pid, string operation, string path, string result, string detail)
    {
        var sb = new StringBuilder(128);

        // The PID is written only after a process name, so a lone PID never appears as a dangling
        // "(123)".
        if (process.Length > 0)
        {
            sb.Append(process);

            if (pid.Length > 0)
            {
                sb.Append(" (").Append(pid).Append(')');
            }
        }

        if (operation.Length > 0)
        {
            if (sb.Length > 0)
            {
                sb.Append(' ');
            }

            sb.Append(operation);
        }

        if (path.Length > 0)
        {
            if (sb.Length > 0)
            {
                sb.Append(' ');
            }

            sb.Append(path);
        }

        if (result.Length > 0)
        {
            if (sb.Length > 0)
            {
                sb.Append(' ');
            }

            // The arrow stays with the result even when earlier segments are empty. A result-only
            // row reads "=> SUCCESS".
            sb.Append("=> ").Append(result);
        }

        if (detail.Length > 0)
        {
            if (sb.Length > 0)
            {
                // Detail is set off with " | " instead of a space because it is free text that can
                // contain spaces and commas of its own. A detail-only row gets no separator.
                sb.Append(" | ");
            }

            sb.Append(detail);
        }

        return sb.ToString();
    }

    // Explicit date-bearing formats, parsed as a plain DateTime with the
    // invariant culture and stamped as UTC.
    private static readonly string[] DateBearingFormats =
    {
        "M/d/yyyy h:mm:ss.FFFFFFF tt",
        "M/d/yyyy h:mm:ss tt",
        "M/d/yyyy H:mm:ss.FFFFFFF",
        "M/d/yyyy H:mm:ss",
        "yyyy-MM-dd HH:mm:ss.FFFFFFF",
        "d.M.yyyy HH:mm:ss.FFFFFFF",
        "d.M.yyyy HH:mm:ss",
    };

    /// <summary>ProcMon "Result" values that indicate a definite error.</summary>
    private static readonly HashSet<string> ErrorResults = new(StringComparer.OrdinalIgnoreCase)
    {
        "ACCESS DENIED",
        "PRIVILEGE NOT HELD",
        "LOGON FAILURE",
        "INVALID OWNER",
    };

    /// <summary>ProcMon "Result" values that are notable / likely problematic but not errors.</summary>
    private static readonly HashSet<string> WarnResults = new(StringComparer.OrdinalIgnoreCase)
    {
        "SHARING VIOLATION",
        "LOCK NOT GRANTED",
        "DELETE PENDING",
        "CANNOT DELETE",
        "DISK FULL",
        "FILE CORRUPT",
        "DISK CORRUPT",
        "IO DEVICE ERROR",
        "DEVICE DATA ERROR",
        "BAD NETWORK PATH",
        "BAD NETWORK NAME",
        "INSUFFICIENT RESOURCES",
        "QUOTA EXCEEDED",
    };

    /// <summary>ProcMon "Result" values that are routine noise — loaded as Debug.</summary>
    private static readonly HashSet<string> RoutineResults = new(StringComparer.OrdinalIgnoreCase)
    {
        "NAME NOT FOUND",
        "PATH NOT FOUND",
        "NO SUCH FILE",
        "NAME INVALID",
        "NAME COLLISION",
        "NO MORE ENTRIES",
        "NO MORE FILES",
        "END OF FILE",
        "BUFFER OVERFLOW",
        "BUFFER TOO SMALL",
        "REPARSE",
        "FILE LOCKED WITH ONLY READERS",
        "FILE LOCKED WITH WRITERS",
        "OPLOCK NOT GRANTED",
        "IS DIRECTORY",
        "NOT A DIRECTORY",
        "INVALID DEVICE REQUEST",
        "NOT IMPLEMENTED",
        "INVALID PARAMETER",
        "FAST IO DISALLOWED",
        "KEY DELETED",
        "CANCELLED",
        "INVALID HANDLE",
        "RANGE NOT LOCKED",
        "NO EAS ON FILE",
        "NOT REPARSE POINT",
        "FILE EXISTS",
    };

    /// <summary>
    /// 0-based column slots located in the ProcMon CSV header row.
    /// </summary>
    /// <remarks>
    /// A record so two maps built from the same header are value-equal.
    /// </remarks>
    private sealed record ColumnMap(
        int TimeOfDay,
        int DateAndTime,
        int ProcessName,
        int Pid,
        int Operation,
        int Path,
        int Result,
        int Detail)
    {
        /// <summary>
        /// Builds a column map from a tokenised ProcMon CSV header row.
        /// Returns null when the reliable identifier columns
        /// (Process Name / Operation / Result) are not all present.
        /// </summary>
        public static ColumnMap? TryCreate(string[] header)
        {
            var tod = IndexOf(header, "Time of Day");
            var dateTime = IndexOf(header, "Date & Time");
            var process = IndexOf(header, "Process Name");
            var pid = IndexOf(header, "PID");
            var operation = IndexOf(header, "Operation");
            var path = IndexOf(header, "Path");
            var result = IndexOf(header, "Result");
            var detail = IndexOf(header, "Detail");

            if (process < 0 || operation < 0 || result < 0)
            {
                return null;
            }

            return new ColumnMap(tod, dateTime, process, pid, operation, path, result, detail);
        }

        private static int IndexOf(string[] header, string name)
        {
            // The first matching header wins, so a duplicated column name maps to its leftmost
            // occurrence. Matching trims spaces and ignores case.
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
