using System.Globalization;
using System.Runtime.CompilerServices;
using Garneno.Core.Compression;
using Garneno.Core.EncodingDetection;
using Garneno.Core.Models;

namespace Garneno.Core.Parsing;

/// <summary>
/// The read loop the line-oriented parsers share: detects the encoding, reads the (possibly
/// compressed) file line by line and hands each to the parser's own line function. Line numbers are
/// 1-based and count every physical line, so a skipped line keeps the later numbers aligned.
/// </summary>
internal static class TextLogReader
{
    internal static async IAsyncEnumerable<LogLine> ReadAsync(
        string path,
        Guid sourceId,
        Func<long, string, LogLine?> parseLine,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        long lineNumber = 0;
        var encoding = EncodingDetector.DetectEncoding(path);
        await foreach (var raw in DecompressionHelper.ReadLinesAsync(path, encoding, cancellationToken).ConfigureAwait(false))
        {
            lineNumber++;
            if (parseLine(lineNumber, raw) is { } line)
            {
                yield return line;
            }
        }
    }

    /// <summary>A line no pattern matched: its text alone, or null when it is blank.</summary>
    internal static LogLine? Unmatched(Guid sourceId, long lineNumber, string raw) =>
        string.IsNullOrWhiteSpace(raw) ? null : new LogLine(new LineRef(sourceId, lineNumber), raw, null, null);

    /// <summary>A run of regex-matched digits as an int.</summary>
    internal static int Int(string digits) => int.Parse(digits, CultureInfo.InvariantCulture);

    internal static int MonthNumber(string abbreviation) =>
        Array.IndexOf(MonthNames, abbreviation) + 1;

    private static readonly string[] MonthNames =
        ["Jan", "Feb", "Mar", "Apr", "May", "Jun", "Jul", "Aug", "Sep", "Oct", "Nov", "Dec"];

    /// <summary>Maps a level word (TRACE, ERR, Warning, FATAL…) to a severity; null for any other text.</summary>
    internal static Severity? MapLevelWord(string? word) => word?.ToUpperInvariant() switch
    {
        "TRACE" => Severity.Trace,
        "DEBUG" or "DBG" => Severity.Debug,
        "INFO" or "INFORMATION" or "INF" or "NOTICE" or "SUCCESS" => Severity.Info,
        "WARN" or "WARNING" or "WRN" => Severity.Warn,
        "ERROR" or "ERR" or "FAIL" or "FAILED" => Severity.Error,
        "CRITICAL" or "CRIT" or "FATAL" or "EMERG" or "ALERT" => Severity.Critical,
        _ => null
    };
}
