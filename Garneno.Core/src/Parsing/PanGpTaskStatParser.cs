using System.Buffers.Binary;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using Garneno.Core.Compression;
using Garneno.Core.Models;
using Garneno.Core.Parsing.Gob;

namespace Garneno.Core.Parsing;

/// <summary>
/// PAN-OS GlobalProtect web-service task telemetry (<c>sslvpn-task.log</c>): a Go gob stream of
/// GpTaskStat records. One line per record: its type name and fields as <c>name=value</c>
/// (nested records in braces, lists by their items). The first Go <c>time.Time</c> field gives the
/// timestamp; a non-empty field named like an error makes the line an Error. A damaged stream keeps
/// the records before the damage and says so in a warning.
/// </summary>
public sealed class PanGpTaskStatParser : IWarningEmittingParser
{
    public string FormatToken => "pan-gp-taskstat";

    public IAsyncEnumerable<LogLine> ParseAsync(string path, Guid sourceId, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        return ParseAsyncCore(path, sourceId, null, cancellationToken);
    }

    public IAsyncEnumerable<LogLine> ParseAsync(string path, Guid sourceId, ParseWarningCollector warnings,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentNullException.ThrowIfNull(warnings);
        return ParseAsyncCore(path, sourceId, warnings, cancellationToken);
    }

    private static async IAsyncEnumerable<LogLine> ParseAsyncCore(string path, Guid sourceId, ParseWarningCollector? warnings,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        byte[] data;
        await using (var stream = DecompressionHelper.OpenDecompressedStream(path))
        {
            using var buffer = new MemoryStream();
            await stream.CopyToAsync(buffer, cancellationToken).ConfigureAwait(false);
            data = buffer.ToArray();
        }

        var records = new GobStreamDecoder().DecodeAll(data, out var error);
        if (error is not null)
        {
            warnings?.Add($"'{Path.GetFileName(path)}': the gob stream is damaged after {records.Count:N0} record(s) ({error}); the rest was not read.");
        }

        long lineNumber = 0;
        foreach (var record in records)
        {
            cancellationToken.ThrowIfCancellationRequested();
            lineNumber++;
            yield return ToLogLine(record, sourceId, lineNumber);
        }
    }

    internal static LogLine ToLogLine(GobRecord record, Guid sourceId, long lineNumber)
    {
        DateTimeOffset? timestamp = null;
        foreach (var value in record.Fields.Values)
        {
            if (value is byte[] bytes && TryGoTime(bytes) is { } time)
            {
                timestamp = time;
                break;
            }
        }
        var failed = record.Fields.Any(f => f.Key.Contains("Err", StringComparison.OrdinalIgnoreCase)
                                            && f.Value is string { Length: > 0 });
        return new LogLine(new LineRef(sourceId, lineNumber), Render(record), timestamp,
            timestamp?.ToString("o", CultureInfo.InvariantCulture), failed ? Severity.Error : Severity.Info);
    }

    private static string Render(GobRecord record)
    {
        var sb = new StringBuilder(record.TypeName);
        foreach (var (name, value) in record.Fields)
        {
            sb.Append(' ').Append(name).Append('=').Append(RenderValue(value));
        }
        return sb.ToString();
    }

    private static string RenderValue(object? value) => value switch
    {
        null => string.Empty,
        string s => s,
        byte[] bytes => TryGoTime(bytes)?.ToString("o", CultureInfo.InvariantCulture) ?? Convert.ToHexString(bytes),
        double d => d.ToString(CultureInfo.InvariantCulture),
        bool b => b ? "true" : "false",
        GobRecord nested => "{" + Render(nested) + "}",
        IReadOnlyList<object?> list => "[" + string.Join(",", list.Select(RenderValue)) + "]",
        IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture),
        _ => value.ToString() ?? string.Empty,
    };

    /// <summary>
    /// Go's <c>time.Time</c> binary form (its GobEncode): version 1 or 2, seconds since 0001-01-01
    /// (int64), nanoseconds (int32), zone offset in minutes (int16), and for version 2 the offset's
    /// seconds. Null for any other bytes.
    /// </summary>
    internal static DateTimeOffset? TryGoTime(byte[] bytes)
    {
        if (!(bytes.Length == 15 && bytes[0] == 1) && !(bytes.Length == 16 && bytes[0] == 2)) return null;
        var seconds = BinaryPrimitives.ReadInt64BigEndian(bytes.AsSpan(1));
        var nanos = BinaryPrimitives.ReadInt32BigEndian(bytes.AsSpan(9));
        if (seconds < 0 || seconds > (DateTime.MaxValue.Ticks / TimeSpan.TicksPerSecond) || nanos is < 0 or >= 1_000_000_000)
            return null;
        return new DateTimeOffset(new DateTime(seconds * TimeSpan.TicksPerSecond + nanos / 100, DateTimeKind.Utc));
    }
}
