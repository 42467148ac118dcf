/*
 * Turns the lines of a PsLogList CSV export into LogLine records, one per accepted row. ParseAsync
 * checks the path, then streams the file's lines, read with the detected encoding through the
 * decompression helper, and numbers each one. ParseOne splits each line on commas and skips rows
 * whose record number or event ID is not numeric. For accepted rows it parses the time as UTC,
 * builds display text and maps the event type to a severity. IsRecordMatch applies the same
 * checks, plus a known type, to detect the format.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using Garneno.Core.EncodingDetection;
using Garneno.Core.Models;

namespace Garneno.Core.Parsing;

/// <summary>
/// Parses CSV output from Windows PsLogList.exe (Sysinternals).
/// Exported columns: "Record Number","Log Name","Source","Type","Event Category","Time","Event ID","User","Message"
/// The format is recognised from the field count and the (Record Number, Event ID, Type) signature of the first line.
/// </summary>
public sealed class PsLogListCsvParser : ILogParser
{
    /// <summary>
    /// Rows with fewer fields are rejected. Extra fields mean the message held commas, and those
    /// fields are joined back together.
    /// </summary>
    private const int MinFieldCount = 9;
    private const int RecordNumberIndex = 0;
    private const int LogNameIndex = 1;
    private const int SourceIndex = 2;
    private const int TypeIndex = 3;
    /// <summary>
    /// Index 4, the event category, is never read.
    /// </summary>
    private const int TimeIndex = 5;
    private const int EventIdIndex = 6;
    private const int UserIndex = 7;
    private const int MessageIndex = 8;

    private static readonly string[] TimeFormats =
    {
        "M/d/yyyy h:mm:ss tt",
        "M/d/yyyy H:mm:ss",
        "yyyy-MM-dd HH:mm:ss",
        "d.M.yyyy HH:mm:ss",
    };

    /// <summary>
    /// Only IsRecordMatch checks against this set. ParseOne accepts any type and gives unknown
    /// types a null severity.
    /// </summary>
    private static readonly HashSet<string> KnownTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        "INFORMATION",
        "WARNING",
        "ERROR",
        "AUDIT SUCCESS",
        "AUDIT FAILURE",
        "SUCCESS AUDIT",
        "FAILURE AUDIT",
        "SUCCESS",
    };

    public string FormatToken => "psloglist-csv";

    public IAsyncEnumerable<LogLine> ParseAsync(string path, Guid sourceId, CancellationToken cancellationToken = default)
    {
        // Checked here because an async iterator would otherwise defer the exception until the
        // first enumeration.
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        return ParseAsyncCore(path, sourceId, cancellationToken);
    }

    internal static bool IsRecordMatch(string firstLine)
    {
        // A header row fails the digit checks, so only data rows are recognised.
        var fields = DelimitedLineSplitter.Split(firstLine, ',');
        return fields.Length >= MinFieldCount
            && IsAllDigits(fields[RecordNumberIndex])
            && IsAllDigits(fields[EventIdIndex])
            && KnownTypes.Contains(fields[TypeIndex].Trim());
    }

    /// <summary>
    /// Audit failures map to Warn, not Error, and unrecognised types map to null.
    /// </summary>
    public static Severity? MapTypeSeverity(string type)
    {
        ArgumentNullException.ThrowIfNull(type);
        return type.Trim().ToUpperInvariant() switch
        {
            "INFORMATION" or "AUDIT SUCCESS" or "SUCCESS AUDIT" or "SUCCESS" => Severity.Info,
            "AUDIT FAILURE" or "FAILURE AUDIT" or "WARNING" => Severity.Warn,
            "ERROR" => Severity.Error,
            _ => null,
        };
    }

    private static async IAsyncEnumerable<LogLine> ParseAsyncCore(
        string path,
        Guid sourceId,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        var encoding = EncodingDetector.DetectEncoding(path);
        long lineNumber = 0;

        // The counter advances for every raw line, including blank and rejected ones, so each
        // LineRef matches the line's position in the file.
        await foreach (var rawLine in Compression.DecompressionHelper
            .ReadLinesAsync(path, encoding, cancellationToken)
            .ConfigureAwait(false))
        {
            var lineNumberValue = ++lineNumber;
            var logLine = ParseOne(sourceId, lineNumberValue, rawLine);
            if (logLine is not null)
            {
                yield return logLine;
            }

            // Forces an asynchronous continuation after each line, even when the read completed
            // synchronously.
            await Task.Yield();
        }
    }

    public static LogLine? ParseOne(Guid sourceId, long lineNumber, string rawLine)
    {
        if (string.IsNullOrWhiteSpace(rawLine)) return null;

        var fields = DelimitedLineSplitter.Split(rawLine, ',');
        if (fields.Length < MinFieldCount
            || !IsAllDigits(fields[RecordNumberIndex])
            || !IsAllDigits(fields[EventIdIndex]))
        {
            return null;
        }

        var logName = fields[LogNameIndex];
        var source = fields[SourceIndex];
        var type = fields[TypeIndex];
        var timeText = fields[TimeIndex];
        var eventId = fields[EventIdIndex];
        var user = fields[UserIndex];
        // With eleven fields, the slice from index 8 joins three pieces with commas, so any
        // spacing inside the message survives.
        var message = fields.Length == MinFieldCount
            ? fields[MessageIndex]
            : string.Join(',', fields[MessageIndex..]);

        // Extra keeps the raw time text whether or not parsing succeeds. Both values are null only
        // when the field is empty.
        var (ts, extra) = ParseTimestamp(timeText);
        var text = ComposeText(logName, source, eventId, user, message);
        var lineRef = new LineRef(sourceId, lineNumber);

        return new LogLine(lineRef, text, ts, extra, MapTypeSeverity(type), null);
    }

    private static bool IsAllDigits(string value)
    {
        // An empty field does not count as a number.
        if (value.Length == 0) return false;
        foreach (var c in value)
        {
            if (!char.IsAsciiDigit(c)) return false;
        }
        return true;
    }

    private static (DateTimeOffset? Ts, string? Extra) ParseTimestamp(string timeText)
    {
        if (timeText.Length == 0) return (null, null);

        // Formats are tried in order using the invariant culture. Zoneless text is taken as UTC,
        // so the offset is always zero.
        if (DateTime.TryParseExact(
            timeText,
            TimeFormats,
            CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
            out var dt))
        {
            return (new DateTimeOffset(DateTime.SpecifyKind(dt, DateTimeKind.Utc), TimeSpan.Zero), timeText);
        }

        return (null, timeText);
    }

    /// <summary>
    /// Example: the values "System", "", "7036", "" and " started " produce "[System] (unknown
    /// source) #7036: started".
    /// </summary>
    private static string ComposeText(string logName, string source, string eventId, string user, string message)
    {
        var sb = new StringBuilder(128);

        if (logName.Length > 0)
        {
            sb.Append('[').Append(logName).Append("] ");
        }
        sb.Append(source.Length > 0 ? source : "(unknown source)");
        sb.Append(" #").Append(eventId);
        if (user.Length > 0)
        {
            sb.Append(" (").Append(user).Append(')');
        }
        if (message.Length > 0)
        {
            sb.Append(": ").Append(message.Trim());
        }
        return sb.ToString();
    }
}
