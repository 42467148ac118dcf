/*
 * Turns a TCPView/TCPVCon CSV export into LogLine records, one per row that passes the record
 * test. ParseAsync checks the path and hands off to an async iterator. That iterator detects the
 * file's encoding, streams lines through DecompressionHelper, numbers every raw line and yields
 * only the rows ParseOne accepts. IsRecordMatch is the shared row test: exactly six
 * comma-separated fields, a known protocol, a non-empty process and an all-digit PID.
 */
using System.Runtime.CompilerServices;
using System.Text;
using Garneno.Core.Compression;
using Garneno.Core.EncodingDetection;
using Garneno.Core.Models;

namespace Garneno.Core.Parsing;

/// <summary>
/// Parser for the TCPView / TCPVCon CSV form:
/// <c>Protocol,Process,PID,State,Local Address,Remote Address</c>.
/// </summary>
public sealed class TcpvconCsvParser : ILogParser
{
    public string FormatToken => "tcpvcon-csv";

    public IAsyncEnumerable<LogLine> ParseAsync(
        string path,
        Guid sourceId,
        CancellationToken cancellationToken = default)
    {
        // The check runs here, outside the iterator, so a blank path throws when ParseAsync is
        // called rather than on first enumeration.
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        return ParseAsyncCore(path, sourceId, cancellationToken);
    }

    private static HashSet<string> Protocols { get; } = new(StringComparer.OrdinalIgnoreCase)
    {
        "TCP", "UDP", "TCP6", "UDP6", "TCPV6", "UDPV6",
    };

    internal static bool IsRecordMatch(string firstLine)
    {
        // This is a plain comma split with no quote handling, so a header row fails the protocol
        // and PID checks and is rejected.
        string[] fields = firstLine.Split(',');
        return fields.Length == FieldCount
            && Protocols.Contains(fields[0].Trim())
            && fields[1].Length > 0
            && IsAllDigits(fields[2]);
    }

    private const int FieldCount = 6;

    private static async IAsyncEnumerable<LogLine> ParseAsyncCore(
        string path,
        Guid sourceId,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        long lineNumber = 0;
        Encoding encoding = EncodingDetector.DetectEncoding(path);
        await foreach (string rawLine in DecompressionHelper.ReadLinesAsync(
            path, encoding, cancellationToken).ConfigureAwait(false))
        {
            // The counter advances before parsing, so rejected lines still use up a number and the
            // first line is 1.
            lineNumber++;
            LogLine? one = ParseOne(sourceId, lineNumber, rawLine);
            if (one is not null)
            {
                yield return one;
            }

            // This yield runs after every raw line, whether or not it produced a record.
            await Task.Yield();
        }
    }

    /// <summary>
    /// Renders one CSV data row as a compact human-readable line:
    /// <c>TCP node.exe (4644) 0.0.0.0:4444 -> 203.0.113.10:49689 ESTABLISHED</c>.
    /// Returns <c>null</c> for anything that isn't a well-formed TCPView/TCPVCon
    /// record. Never sets <c>Severity</c>/<c>SeverityScore</c>: TCPView rows
    /// carry no level/code signal.
    /// </summary>
    public static LogLine? ParseOne(Guid sourceId, long lineNumber, string rawLine)
    {
        if (string.IsNullOrWhiteSpace(rawLine))
        {
            return null;
        }

        if (!IsRecordMatch(rawLine))
        {
            return null;
        }

        // IsRecordMatch has already proven the split gives exactly six fields, so indexes 0 to 5
        // exist.
        string[] fields = rawLine.Split(',');
        string protocol = fields[0].Trim();
        string process = fields[1];
        string pid = fields[2];
        string state = fields[3];
        string localAddress = fields[4];
        string remoteAddress = fields[5];

        StringBuilder builder = new(capacity: 96);
        builder.Append(protocol).Append(' ').Append(process);
        builder.Append(" (").Append(pid).Append(") ").Append(localAddress)
            .Append(" -> ").Append(remoteAddress);
        if (state.Length > 0 && !string.Equals(state, "*", StringComparison.Ordinal))
        {
            builder.Append(' ');
            builder.Append(state);
        }

        return new LogLine(
            new LineRef(sourceId, lineNumber),
            builder.ToString(),
            null,
            null);
    }

    private static bool IsAllDigits(string value)
    {
        // An empty PID field fails here.
        if (value.Length == 0)
        {
            return false;
        }

        foreach (char c in value)
        {
            // IsAsciiDigit rejects signs, spaces and non-ASCII digits, so " 1234" fails.
            if (!char.IsAsciiDigit(c))
            {
                return false;
            }
        }

        return true;
    }
}
