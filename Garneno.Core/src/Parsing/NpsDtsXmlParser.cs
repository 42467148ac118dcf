/*
 * Turns a file, which may be compressed, into log lines by parsing each physical line as its own
 * XML document whose root is an Event element. ParseAsync checks the path and hands off to an
 * iterator that feeds every line to ParseOne. ParseOne lifts the known fields into an NpsRecord
 * and builds a LogLine from it, with text, timestamp and severity produced by NpsSchema. Lines
 * that are blank, malformed or empty yield nothing but still use up a line number.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Xml;
using System.Xml.Linq;
using Garneno.Core.Compression;
using Garneno.Core.EncodingDetection;
using Garneno.Core.Models;

namespace Garneno.Core.Parsing;

/// <summary>Nps-dts-xml parser — see ARCHITECTURE.md §4.20. Each non-blank line is its
/// own self-contained well-formed document (NOT one document per file).</summary>
public sealed class NpsDtsXmlParser : ILogParser
{
    public string FormatToken => "nps-dts-xml";

    public IAsyncEnumerable<LogLine> ParseAsync(string path, Guid sourceId, CancellationToken cancellationToken = default)
    {
        // ParseAsync is not an iterator itself, so a bad path throws here at call time instead of
        // at the first MoveNextAsync.
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        return ParseAsyncCore(path, sourceId, cancellationToken);
    }

    /// <summary>
    /// Leading whitespace is not trimmed here, so the first line must begin exactly with the Event
    /// tag.
    /// </summary>
    internal static bool IsRecordMatch(string firstLine) =>
        firstLine.StartsWith("<Event>", StringComparison.Ordinal)
        && firstLine.Contains("data_type=", StringComparison.Ordinal)
        && firstLine.Contains("<Computer-Name", StringComparison.Ordinal);

    public static LogLine? ParseOne(Guid sourceId, long lineNumber, string rawLine)
    {
        if (string.IsNullOrWhiteSpace(rawLine)) return null;
        var trimmed = rawLine.Trim();
        if (!trimmed.StartsWith("<Event>", StringComparison.Ordinal)) return null;

        XDocument doc;
        try
        {
            // Any XmlException drops just this line, and parsing goes on with the next one.
            doc = XDocument.Parse(trimmed);
        }
        catch (XmlException)
        {
            return null;
        }

        var root = doc.Root;
        if (root is null) return null;

        // If the first element is missing or has empty text, the second spelling is tried.
        var fqun = ElementValue(root, "Fully-Qualified-User-Name") ?? ElementValue(root, "Fully-Qualifed-User-Name");
        var record = new NpsRecord(
            ElementValue(root, "Computer-Name"),
            ElementInt(root, "Packet-Type"),
            ElementValue(root, "User-Name"),
            fqun,
            ElementValue(root, "Called-Station-Id"),
            ElementValue(root, "Calling-Station-Id"),
            ElementValue(root, "NAS-IP-Address"),
            ElementValue(root, "NAS-Identifier"),
            ElementValue(root, "Framed-IP-Address"),
            ElementValue(root, "Client-Friendly-Name"),
            ElementValue(root, "Client-IP-Address"),
            ElementValue(root, "NP-Policy-Name"),
            ElementValue(root, "Proxy-Policy-Name"),
            ElementInt(root, "Reason-Code"));

        var rawTimestamp = ElementValue(root, "Timestamp") ?? string.Empty;
        // An event whose record equals the all-null EmptyRecord and which has no Timestamp text
        // produces no line.
        if (record == EmptyRecord && rawTimestamp.Length == 0) return null;

        var (ts, tsRaw) = NpsSchema.ParseTimestamp(rawTimestamp);

        return new LogLine(
            new LineRef(sourceId, lineNumber),
            NpsSchema.ComposeText(record),
            ts,
            tsRaw,
            record.PacketType is { } pt ? NpsSchema.MapPacketTypeSeverity(pt) : null,
            null);
    }

    private static readonly NpsRecord EmptyRecord = new(
        null, null, null, null, null, null, null, null, null, null, null, null, null, null);

    private static async IAsyncEnumerable<LogLine> ParseAsyncCore(
        string path,
        Guid sourceId,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        long lineNumber = 0;
        var encoding = EncodingDetector.DetectEncoding(path);
        await using var lines = DecompressionHelper.ReadLinesAsync(path, encoding, cancellationToken)
            .ConfigureAwait(false).GetAsyncEnumerator();
        while (await lines.MoveNextAsync())
        {
            var raw = lines.Current;
            // The counter goes up before parsing, so the first line is 1 and skipped lines keep
            // later numbers aligned with the file.
            lineNumber++;
            var line = ParseOne(sourceId, lineNumber, raw);
            if (line is not null) yield return line;
            await Task.Yield();
        }
    }

    private static string? ElementValue(XElement root, string name)
    {
        var value = root.Element(name)?.Value;
        // Only the first direct child of that name is read, and empty text counts as absent.
        return string.IsNullOrEmpty(value) ? null : value;
    }

    private static int? ElementInt(XElement root, string name)
    {
        var value = ElementValue(root, name);
        // NumberStyles.Integer allows surrounding whitespace and a sign: " -5 " gives -5, while
        // "abc" or "99999999999" gives null.
        return value is not null && int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed)
            ? parsed
            : null;
    }
}
