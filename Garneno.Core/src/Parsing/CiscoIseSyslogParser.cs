using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Garneno.Core.Compression;
using Garneno.Core.EncodingDetection;
using Garneno.Core.Models;

namespace Garneno.Core.Parsing;

/// <summary>
/// Parser for the Cisco ISE native syslog format. A record is the delivery
/// header - month dd HH:mm:ss node CISE_Category MessageId total seg -
/// followed by one segment of a comma-separated attribute stream. A record
/// too long for one message is split across lines, every segment carrying
/// the same message id and its own segment number.
/// </summary>
/// <remarks>
/// Parsing is grammar-led and attribute-driven. The header regex admits
/// only cisco-ise-syslog records; the timestamp, message code, and
/// severity word are promoted from the payload when it has the structured
/// form, then the attribute stream is split on unescaped commas outside
/// braces and each attribute is split on its first '='. No classification
/// depends on whether a value is an IP address, a MAC address, or a
/// pure-digit device name - only on attribute identity. Lines that do not
/// match the header are skipped.
///
/// Multi-line segmented records are buffered by (Node, Category,
/// MessageId) until all total segments are observed, emitting the
/// reassembled payload at the anchor (segment 0) line number. When too
/// many records are pending, the first pending one is flushed as a partial
/// reading; records still pending at end of input are flushed likewise.
/// Lines with out-of-range counters are emitted on their own.
/// </remarks>
public sealed partial class CiscoIseSyslogParser : ILogParser
{
    private const int MaxPendingMessages = 64;
    private const int MaxSegmentsPerMessage = 256;

    /// <summary>Returns "cisco-ise-syslog".</summary>
    public string FormatToken => "cisco-ise-syslog";

    /// <summary>
    /// Parses a Cisco ISE syslog file, yielding single-line records as they
    /// are read and reassembled records once all their segments are seen.
    /// </summary>
    /// <param name="path">Path to the source file; its encoding is
    /// detected before reading.</param>
    /// <param name="sourceId">Logical source identifier propagated onto
    /// every emitted line reference.</param>
    /// <param name="cancellationToken">Cooperative cancellation token;
    /// passed to the line reader.</param>
    /// <returns>An <see cref="IAsyncEnumerable{T}"/> of
    /// <see cref="LogLine"/> in emission order.</returns>
    /// <exception cref="ArgumentException">
    /// <paramref name="path"/> is null, empty, or whitespace.
    /// </exception>
    public IAsyncEnumerable<LogLine> ParseAsync(
        string path,
        Guid sourceId,
        CancellationToken cancellationToken = default)
    {
        // Validated eagerly, outside the async iterator, so a bad path throws at the call rather
        // than on first enumeration.
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        return ParseAsyncCore(path, sourceId, cancellationToken);
    }

    /// <summary>True when the first line is one ISE record header.</summary>
    internal static bool IsRecordMatch(string firstLine)
    {
        var match = HeaderRegex().Match(firstLine);
        if (!match.Success)
        {
            return false;
        }

        var total = ParseCounter(match.Groups["total"].Value);
        var seg = ParseCounter(match.Groups["seg"].Value);
        // Rejects unparsed counters, zero totals, and segment numbers outside 0..total-1.
        if (total < 1 || seg < 0 || seg >= total)
        {
            return false;
        }

        // A first segment must start with a payload timestamp to count as a record; later segments
        // are accepted without one because their payload is the middle of an attribute stream.
        return seg != 0
            || PayloadTimestampRegex().IsMatch(match.Groups["payload"].Value);
    }

    /// <summary>
    /// Parses one raw line holding a whole, unsegmented record; returns
    /// null for blank lines, non-header lines, and segments.
    /// </summary>
    public static LogLine? ParseOne(Guid sourceId, long lineNumber, string rawLine)
    {
        if (string.IsNullOrWhiteSpace(rawLine))
        {
            return null;
        }

        var match = HeaderRegex().Match(rawLine);
        if (!match.Success)
        {
            return null;
        }

        var total = ParseCounter(match.Groups["total"].Value);
        var seg = ParseCounter(match.Groups["seg"].Value);
        // Only whole records are parsed here; segments need the buffering in ParseAsyncCore.
        if (total != 1 || seg != 0)
        {
            return null;
        }

        return EmitMessage(
            sourceId,
            lineNumber,
            match.Groups["node"].Value,
            match.Groups["cat"].Value,
            match.Groups["payload"].Value);
    }

    private static async IAsyncEnumerable<LogLine> ParseAsyncCore(
        string path,
        Guid sourceId,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        var lineNumber = 0L;
        var pending = new Dictionary<PendingKey, PendingMessage>();
        var encoding = EncodingDetector.DetectEncoding(path);

        await foreach (var line in DecompressionHelper
            .ReadLinesAsync(path, encoding, cancellationToken)
            .ConfigureAwait(false))
        {
            lineNumber++;
            var match = HeaderRegex().Match(line);
            if (!match.Success)
            {
                // Yielding on every line, including skipped ones, keeps a long run of non-header
                // lines from monopolising the caller's thread.
                await Task.Yield();
                continue;
            }

            var node = match.Groups["node"].Value;
            var category = match.Groups["cat"].Value;
            var payload = match.Groups["payload"].Value;
            var total = ParseCounter(match.Groups["total"].Value);
            var seg = ParseCounter(match.Groups["seg"].Value);

            if (total == 1 && seg == 0)
            {
                yield return EmitMessage(sourceId, lineNumber, node, category, payload)!;
                await Task.Yield();
                continue;
            }

            // Counters that failed to parse come back as -1 and land here, as do totals above 256;
            // such lines are emitted as standalone records rather than buffered, so one bad header
            // cannot allocate a huge segment array.
            if (total < 1 || seg < 0 || seg >= total || total > MaxSegmentsPerMessage)
            {
                yield return EmitMessage(sourceId, lineNumber, node, category, payload)!;
                await Task.Yield();
                continue;
            }

            var key = new PendingKey(node, category, match.Groups["id"].Value);
            if (!pending.TryGetValue(key, out var message))
            {
                // Caps memory at 64 open records. Dictionary enumeration order is not guaranteed,
                // so the record evicted is simply whichever First returns, and it is emitted with
                // only the segments seen so far.
                if (pending.Count >= MaxPendingMessages)
                {
                    var flushed = pending.First();
                    pending.Remove(flushed.Key);
                    yield return EmitAssembled(sourceId, flushed.Key, flushed.Value)!;
                }

                // The anchor defaults to the line that opened the record, so a record whose
                // segment 0 never arrives is still emitted at its first observed line.
                message = new PendingMessage(lineNumber, new string?[total]);
                pending[key] = message;
            }

            // The bounds check guards a record whose later segments announce a larger total than
            // the one that sized the array; such extra segments are dropped, and a duplicate
            // segment keeps the first payload seen.
            if (seg < message.Segments.Length && message.Segments[seg] is null)
            {
                message.Segments[seg] = payload;
                message.SeenCount++;
                if (seg == 0)
                {
                    // Segment 0 may arrive after later segments; the anchor moves to it so the
                    // reassembled line reports where the record begins.
                    message.AnchorLine = lineNumber;
                }
            }

            // SeenCount counts only first sightings of each index, so a repeated segment number
            // never completes a record early; once every slot is filled the record is emitted and
            // its key freed, so a later segment with the same id starts a new record.
            if (message.SeenCount >= message.Segments.Length)
            {
                pending.Remove(key);
                yield return EmitAssembled(sourceId, key, message)!;
            }

            await Task.Yield();
        }

        // Records still incomplete at end of input are emitted as partial readings rather than
        // dropped.
        foreach (var (key, message) in pending)
        {
            yield return EmitAssembled(sourceId, key, message)!;
        }
    }

    private static LogLine? EmitAssembled(
        Guid sourceId, PendingKey key, PendingMessage message)
    {
        // Missing segments are skipped rather than padded, so a partial record joins its present
        // pieces in segment order; for segments 0 and 2 of 3 the text is payload0 + payload2.
        var assembled = string.Concat(
            message.Segments.Where(static segment => segment is not null));
        return EmitMessage(
            sourceId, message.AnchorLine, key.Node, key.Category, assembled);
    }

    private static LogLine? EmitMessage(
        Guid sourceId,
        long lineNumber,
        string node,
        string category,
        string payload)
    {
        var timestampOffset = (DateTimeOffset?)null;
        var timestampWire = (string?)null;
        var messageCode = (int?)null;
        var severityWord = (string?)null;
        var attributeBody = payload;

        var structured = StructuredPayloadRegex().Match(payload);
        if (structured.Success)
        {
            (timestampOffset, timestampWire) = CiscoIseSchema.ParseTimestamp(
                structured.Groups["ts"].Value);
            messageCode = ParseIntToken(structured.Groups["code"].Value);
            severityWord = structured.Groups["sev"].Value;
            attributeBody = structured.Groups["rest"].Value;
        }
        else
        {
            var kv = PayloadTimestampRegex().Match(payload);
            if (kv.Success)
            {
                (timestampOffset, timestampWire) = CiscoIseSchema.ParseTimestamp(
                    kv.Groups["ts"].Value);
                // Without the structured form, only the timestamp is stripped and the rest is read
                // as attributes.
                attributeBody = payload[kv.Length..].TrimStart();
            }
        }

        var record = BuildRecord(
            node, category, messageCode, severityWord, attributeBody);
        // An empty or unrecognised severity word falls back to the severity derived from the
        // category.
        var severity = string.IsNullOrEmpty(severityWord)
            ? CiscoIseSchema.MapCategorySeverity(category)
            : CiscoIseSchema.MapSeverityWord(severityWord)
              ?? CiscoIseSchema.MapCategorySeverity(category);

        return new LogLine(
            new LineRef(sourceId, lineNumber),
            CiscoIseSchema.ComposeText(record),
            timestampOffset,
            timestampWire,
            severity,
            TemplateId: null);
    }

    private static CiscoIseRecord BuildRecord(
        string node,
        string category,
        int? messageCode,
        string? severityWord,
        string attributeStream)
    {
        var eventType = (string?)null;
        var eventDetail = (string?)null;
        var user = (string?)null;
        var callingStationId = (string?)null;
        var calledStationId = (string?)null;
        var nasIpAddress = (string?)null;
        var deviceIp = (string?)null;
        var networkDeviceName = (string?)null;
        var framedIp = (string?)null;
        var authenticationMethod = (string?)null;
        var accessService = (string?)null;
        var acctStatusType = (string?)null;
        var failureReason = (string?)null;
        var first = true;

        foreach (var raw in SplitAttributeStream(attributeStream))
        {
            var attribute = raw.Trim();
            if (attribute.Length == 0)
            {
                first = false;
                continue;
            }

            // Only the very first attribute may be an event heading like "Type: detail"; a blank
            // first item still consumes this chance. A colon after an '=' belongs to a value, so
            // that attribute is parsed as key=value instead.
            if (first)
            {
                first = false;
                var colon = attribute.IndexOf(':', StringComparison.Ordinal);
                var equals = attribute.IndexOf('=', StringComparison.Ordinal);
                if (colon > 0 && (equals < 0 || colon < equals))
                {
                    eventType = attribute[..colon].Trim();
                    var trailing = attribute[(colon + 1)..].Trim();
                    eventDetail = trailing.Length > 0 ? trailing : null;
                    continue;
                }
            }

            var separator = attribute.IndexOf('=', StringComparison.Ordinal);
            // Skips items with no key, no '=', or nothing after the '='.
            if (separator <= 0 || separator == attribute.Length - 1)
            {
                continue;
            }

            var key = attribute[..separator].Trim();
            var rawValue = attribute[(separator + 1)..].Trim();
            // The splitter leaves escaped commas in place; they are unescaped only in values.
            var value = rawValue.Replace("\\,", ",", StringComparison.Ordinal);
            if (value.Length == 0)
            {
                continue;
            }

            switch (key)
            {
                case "UserName" or "User-Name":
                    // For repeated attributes the first occurrence wins.
                    user ??= value;
                    break;
                case "Calling-Station-ID" or "Calling-Station-Id":
                    callingStationId ??= value;
                    break;
                case "Called-Station-ID" or "Called-Station-Id":
                    calledStationId ??= value;
                    break;
                case "NAS-IP-Address":
                    nasIpAddress ??= value;
                    break;
                case "Device IP Address":
                    deviceIp ??= value;
                    break;
                case "NetworkDeviceName":
                    networkDeviceName ??= value;
                    break;
                case "Framed-IP-Address":
                    framedIp ??= value;
                    break;
                case "AuthenticationMethod":
                    authenticationMethod ??= value;
                    break;
                case "SelectedAccessService":
                    accessService ??= value;
                    break;
                case "Acct-Status-Type":
                    acctStatusType ??= value;
                    break;
                case "FailureReason":
                    failureReason ??= value;
                    break;
                default:
                    continue;
            }
        }

        return new CiscoIseRecord(
            node.Length > 0 ? node : null,
            category.Length > 0 ? category : null,
            messageCode,
            severityWord is { Length: > 0 } ? severityWord : null,
            eventType,
            eventDetail,
            user,
            callingStationId,
            calledStationId,
            nasIpAddress,
            deviceIp,
            networkDeviceName,
            framedIp,
            authenticationMethod,
            accessService,
            acctStatusType,
            failureReason);
    }

    private static IEnumerable<string> SplitAttributeStream(string s)
    {
        var depth = 0;
        var start = 0;
        // Commas inside braces belong to a nested value and do not split; a stray '}' never drives
        // depth negative. An unclosed '{' keeps the rest of the stream as one item.
        for (var i = 0; i < s.Length; i++)
        {
            var c = s[i];
            if (c == '{')
            {
                depth++;
            }
            else if (c == '}')
            {
                if (depth > 0)
                {
                    depth--;
                }
            }
            else if (c == ',' && depth == 0
                && (i == 0 || s[i - 1] != '\\'))
            {
                yield return s[start..i];
                start = i + 1;
            }
        }
        // Always yields the final item, so an empty stream produces one empty string.
        yield return s[start..];
    }

    private static int ParseCounter(string value)
    {
        // NumberStyles.None rejects signs and whitespace; failure maps to -1, which every counter
        // check treats as out of range.
        return int.TryParse(value, NumberStyles.None,
            CultureInfo.InvariantCulture, out var counter) ? counter : -1;
    }

    private static int? ParseIntToken(string value)
    {
        return int.TryParse(value, NumberStyles.None,
            CultureInfo.InvariantCulture, out var number) ? number : null;
    }

    private sealed record PendingKey(string Node, string Category, string MessageId);

    private sealed class PendingMessage
    {
        public PendingMessage(long anchorLine, string?[] segments)
        {
            AnchorLine = anchorLine;
            Segments = segments;
        }

        public long AnchorLine { get; set; }

        public string?[] Segments { get; }

        public int SeenCount { get; set; }
    }
}
