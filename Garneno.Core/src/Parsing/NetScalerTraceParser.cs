using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Channels;
using Garneno.Core.Compression;
using Garneno.Core.Models;

namespace Garneno.Core.Parsing;

/// <summary>Parses Citrix/NetScaler <c>nstrace</c> <c>.cap</c> packet captures
/// — the native NetScaler NSPR trace format, NOT libpcap. Yields one
/// <see cref="LogLine"/> per captured packet, its text a
/// <c>[DIR core# vlan#]</c> header followed by the packet dissected like a
/// pcap line.</summary>
public sealed partial class NetScalerTraceParser : IWarningEmittingParser
{
    /// <summary>How much of the (decompressed) head of the file is buffered to
    /// find the signature record.</summary>
    internal const int SignatureWindowBytes = 2048;

    public string FormatToken => "netscaler-trace";

    public IAsyncEnumerable<LogLine> ParseAsync(string path, Guid sourceId, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        return ParseAsyncCore(path, sourceId, null, cancellationToken);
    }

    /// <summary>Dissection failures are tallied per family throughout the run and
    /// reported once as a summary after the last packet — see
    /// <see cref="PcapParser.AddDissectionFailureWarnings"/>.</summary>
    public IAsyncEnumerable<LogLine> ParseAsync(
        string path, Guid sourceId, ParseWarningCollector warnings,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentNullException.ThrowIfNull(warnings);
        return ParseAsyncCore(path, sourceId, warnings, cancellationToken);
    }

    /// <summary>Yields the capture's raw packets, without turning them into text.
    /// The signature is checked first; a version that cannot be decoded is
    /// refused with a <see cref="NetScalerTraceFormatException"/>.</summary>
    internal static IAsyncEnumerable<NetScalerRawPacket> ReadPacketsAsync(string path, ParseWarningCollector? warnings = null, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        return ReadPacketsAsyncCore(path, warnings, cancellationToken);
    }

    /// <summary>Inspects just the file's signature record and names the detected trace
    /// version, without parsing a single packet. Returns <see langword="null"/> when the file
    /// carries no recognisable NetScaler trace signature (an unrelated or corrupt
    /// file). Reads only the first <see cref="SignatureWindowBytes"/> bytes of the
    /// (possibly decompressed) stream — it never buffers a whole capture.</summary>
    public static async Task<string?> TryIdentifyVersionAsync(string path, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);

        // A fresh buffer per call keeps this static method free of shared state across concurrent
        // callers.
        var window = new byte[SignatureWindowBytes];
        var bytesRead = await ReadSignatureWindowAsync(path, window, cancellationToken).ConfigureAwait(false);
        // An empty file and a head with no signature both give null here rather than the exception
        // ReadSignatureAsync throws.
        return bytesRead > 0 && TryReadSignature(window.AsSpan(0, bytesRead), out var info)
            ? info.VersionLabel
            : null;
    }

    /// <summary>What the file's NetScaler signature record promised, before any
    /// packet is decoded: the trace <see cref="NetScalerTraceVersion"/> and the
    /// display label (<c>"V35"</c>, or <c>"V10 (legacy signature)"</c> for the
    /// 10.x records whose signature line carries no version digits).</summary>
    internal readonly record struct SignatureInfo(NetScalerTraceVersion Version, string VersionLabel);

    /// <summary>Finds the 'NetScaler Vxx Performance Data' signature record
    /// anywhere in the buffered <paramref name="head"/> and names the
    /// trace version. Latin-1 is the exact byte&lt;-&gt;char mapping; the
    /// signature is pure ASCII.</summary>
    internal static bool TryReadSignature(ReadOnlySpan<byte> head, out SignatureInfo info)
    {
        // Latin-1 maps every byte to one char, so no input can fail to decode and match offsets
        // line up with byte offsets.
        var text = Encoding.Latin1.GetString(head);
        var match = SignatureRegex().Match(text);
        if (!match.Success)
        {
            info = default;
            return false;
        }

        var digits = match.Groups["ver"];
        // The version group is optional in the regex, so a match without digits is the legacy 10.x
        // signature line and is still accepted as V10.
        if (!digits.Success)
        {
            info = new SignatureInfo(NetScalerTraceVersion.V10, "V10 (legacy signature)");
            return true;
        }
        var label = "V" + digits.Value;
        var version = digits.Value switch
        {
            "10" => NetScalerTraceVersion.V10,
            "20" => NetScalerTraceVersion.V20,
            "25" => NetScalerTraceVersion.V25,
            "30" => NetScalerTraceVersion.V30,
            "35" => NetScalerTraceVersion.V35,
            _ => NetScalerTraceVersion.Unknown,
        };
        info = new SignatureInfo(version, label);
        return true;
    }

    /// <summary>Converts an NSPR relative tick count to an absolute timestamp, given
    /// the absolute-time anchor (Unix seconds) and the tick rate it declared. Returns
    /// no timestamp, with a warning text instead, when the tick rate is zero or the
    /// result falls outside the representable date range.</summary>
    internal static (DateTimeOffset? Timestamp, string? Warning) ConvertNsprTimestamp(
        long absoluteEpochSeconds, ulong ticksPerSecond, ulong relativeTicks, long packetNumber)
    {
        // Guards the division and modulo below; a zero rate yields a warning, never an exception.
        if (ticksPerSecond == 0)
        {
            return (null, string.Create(CultureInfo.InvariantCulture,
                $"Packet {packetNumber}: the absolute-time anchor declared 0 ticks/second — relative ticks cannot be converted; timestamp omitted."));
        }

        var wholeSeconds = relativeTicks / ticksPerSecond;
        var remainderTicks = relativeTicks % ticksPerSecond;
        // Int128 keeps the sum and the scaling by TimeSpan ticks from overflowing for any ulong
        // tick count. Splitting into whole seconds and a remainder keeps the fraction exact: at
        // 1,000,000 ticks/s, rel=2,500,000 gives 2 whole seconds plus 500,000 * 10,000,000 /
        // 1,000,000 = 5,000,000 .NET ticks (0.5 s).
        Int128 offsetTicks = ((Int128)absoluteEpochSeconds + (Int128)wholeSeconds) * (Int128)TimeSpan.TicksPerSecond
            + (Int128)remainderTicks * (Int128)TimeSpan.TicksPerSecond / (Int128)ticksPerSecond;
        Int128 utcTicks = (Int128)DateTimeOffset.UnixEpoch.Ticks + offsetTicks;

        // DateTimeOffset's constructor throws outside this range, so an out-of-range value becomes
        // a warning instead of aborting the whole parse on one bad packet.
        if (utcTicks < (Int128)DateTime.MinValue.Ticks || utcTicks > (Int128)DateTime.MaxValue.Ticks)
        {
            return (null, string.Create(CultureInfo.InvariantCulture,
                $"Packet {packetNumber} carried an unrepresentable timestamp (anchor={absoluteEpochSeconds}s, {ticksPerSecond} ticks/s, rel={relativeTicks}); timestamp omitted."));
        }

        return (new DateTimeOffset((long)utcTicks, TimeSpan.Zero), null);
    }

    /// <summary>
    /// For callers that only need the text; any dissection failure is discarded.
    /// </summary>
    internal static string BuildPacketText(NetScalerRawPacket packet) => BuildPacketText(packet, out _);

    /// <summary>Renders a packet as <c>[DIR core# vlan#] </c> followed by the
    /// pcap-style dissection of its bytes.</summary>
    internal static string BuildPacketText(NetScalerRawPacket packet, out PcapParser.DissectionFailure? dissectionFailure)
    {
        // An unrecognised direction value renders as "?" instead of failing the packet.
        var direction = packet.Meta.Direction switch
        {
            NetScalerTraceDirection.Tx => "TX",
            NetScalerTraceDirection.TxBuffered => "TXB",
            NetScalerTraceDirection.Rx => "RX",
            NetScalerTraceDirection.NewRx => "NEW_RX",
            _ => "?",
        };
        // A missing core or VLAN id drops its tag entirely, so the header can shrink to just the
        // direction, for example "[RX] ".
        var core = packet.Meta.CoreId is int coreId
            ? string.Create(CultureInfo.InvariantCulture, $" core{coreId}")
            : string.Empty;
        var vlan = packet.Meta.Vlan is int vlanId
            ? string.Create(CultureInfo.InvariantCulture, $" vlan{vlanId}")
            : string.Empty;
        var body = PcapParser.SynthesizeText(packet.Packet.LinkLayer, packet.Packet.Data, packet.Packet.OrigLen, out dissectionFailure);
        return string.Create(CultureInfo.InvariantCulture, $"[{direction}{core}{vlan}] {body}");
    }

    private static async IAsyncEnumerable<LogLine> ParseAsyncCore(
        string path,
        Guid sourceId,
        ParseWarningCollector? warnings,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        long packetCount = 0;
        var unsupportedLinkTypeFailures = new PcapParser.DissectionFailureTally();
        var otherFailures = new PcapParser.DissectionFailureTally();

        // Failures are split by family while streaming so the summary is built once, after the
        // last packet, not once per packet.
        await foreach (var packet in ReadPacketsAsyncCore(path, warnings, cancellationToken).ConfigureAwait(false))
        {
            packetCount++;
            var text = BuildPacketText(packet, out var failure);
            // A null failure means the packet dissected cleanly; only actual failures are tallied.
            if (failure is { } dissectionFailure)
            {
                (dissectionFailure.UnsupportedLinkType ? unsupportedLinkTypeFailures : otherFailures).Add(dissectionFailure);
            }

            yield return new LogLine(
                new LineRef(sourceId, packet.Packet.PacketNumber),
                text,
                packet.Packet.Timestamp,
                packet.Packet.RawTimestamp,
                null,
                null);
        }

        // Only the overload taking a collector reports the summary; the plain overload counts
        // failures but drops them.
        if (warnings != null)
        {
            PcapParser.AddDissectionFailureWarnings(warnings, packetCount, unsupportedLinkTypeFailures, otherFailures);
        }
    }

    /// <summary>Checks the signature, refuses any version other than V35, then
    /// opens the capture and streams its packets through
    /// <see cref="NetScalerV35Decoder"/>.</summary>
    private static async IAsyncEnumerable<NetScalerRawPacket> ReadPacketsAsyncCore(
        string path,
        ParseWarningCollector? warnings,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        var signature = await ReadSignatureAsync(path, cancellationToken).ConfigureAwait(false);
        // Every version other than V35, including Unknown and the legacy V10, is refused here,
        // before the capture is reopened for decoding.
        if (signature.Version != NetScalerTraceVersion.V35)
        {
            ThrowVersionNotYetSupported(path, signature);
        }

        // The file is opened a second time, because the signature read has already consumed and
        // disposed of its stream; decoding starts again from byte zero.
        var stream = await OpenDecompressedAsync(path, cancellationToken).ConfigureAwait(false);
        // Disposal runs even when the consumer stops enumerating early, because the await using
        // wraps the yield.
        await using (stream.ConfigureAwait(false))
        {
            await foreach (var packet in NetScalerV35Decoder.ReadPacketsAsync(
                stream, System.IO.Path.GetFileName(path), warnings, cancellationToken).ConfigureAwait(false))
            {
                yield return packet;
            }
        }
    }

    /// <summary>Reads just the file's signature record and fails loudly when it is
    /// missing, so <see cref="NetScalerTraceParser"/> never silently yields an
    /// empty file.</summary>
    /// <param name="path">The capture file.</param>
    /// <param name="cancellationToken">Stops the read between chunks.</param>
    /// <returns>The detected <see cref="NetScalerTraceVersion"/> paired with its
    /// display label.</returns>
    /// <exception cref="NetScalerTraceFormatException">The file is empty or carries no
    /// NetScaler signature within its first <see cref="SignatureWindowBytes"/> bytes.</exception>
    private static async Task<SignatureInfo> ReadSignatureAsync(
        string path,
        CancellationToken cancellationToken)
    {
        var window = new byte[SignatureWindowBytes];
        var bytesRead = await ReadSignatureWindowAsync(path, window, cancellationToken).ConfigureAwait(false);

        var fileName = System.IO.Path.GetFileName(path);
        // An empty file is reported separately from a missing signature so the message names the
        // actual cause.
        if (bytesRead == 0)
        {
            throw new NetScalerTraceFormatException(
                $"'{fileName}' is empty — it contains no NetScaler NSPR signature record.");
        }

        // A signature lying partly beyond the window cannot match, so a file whose record starts
        // late is refused as if it had none.
        if (!TryReadSignature(window.AsSpan(0, bytesRead), out var info))
        {
            throw new NetScalerTraceFormatException(
                $"'{fileName}' does not carry the NetScaler NSPR signature ('NetScaler Vxx Performance Data') " +
                $"within its first {SignatureWindowBytes} bytes — the capture is truncated before its signature " +
                $"record completes, or it is not an nstrace file. Refusing to load it as an empty source (#992).");
        }

        return info;
    }

    [DoesNotReturn]
    private static void ThrowVersionNotYetSupported(string path, SignatureInfo signature)
    {
        throw new NetScalerTraceFormatException(
            $"NetScaler trace version {signature.VersionLabel} not yet supported — '{System.IO.Path.GetFileName(path)}' " +
            "is a native NetScaler NSPR capture, and this version's page/record byte layout is not published outside " +
            "GPL-licensed code this clean-room parser may not derive from (#992). The file is refused loudly instead of " +
            "loading as an empty source. Workaround: re-run the capture in TCP dump (.pcap) format, which NetScaler " +
            "offers alongside the native nstrace (.cap) format.");
    }

    /// <summary>Fills <paramref name="window"/> from the head of the decompressed
    /// file and returns how many bytes were read.</summary>
    private static async Task<int> ReadSignatureWindowAsync(string path, byte[] window, CancellationToken cancellationToken)
    {
        var stream = await OpenDecompressedAsync(path, cancellationToken).ConfigureAwait(false);
        await using (stream.ConfigureAwait(false))
        {
            return await ReadUpToAsync(stream, window, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>Opens the file and wraps it in the decompressor its extension
    /// calls for. Throws whatever the open or the decompressor does.</summary>
    private static async Task<Stream> OpenDecompressedAsync(
        string path,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // Once disposed, the decompressing stream owns and closes the file stream.
        var fileStream = new FileStream(path, FileMode.Open, FileAccess.Read,
            FileShare.Read, 65536,
            FileOptions.SequentialScan | FileOptions.Asynchronous);

        // If wrapping throws, the caller never receives a stream, so the file handle must be
        // released here.
        try
        {
            return DecompressionHelper.WrapDecompressor(path, fileStream);
        }
        catch
        {
            await fileStream.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>Reads up to <c>buffer.Length</c> bytes, looping because the decompressing
    /// streams may return fewer bytes per call than the span holds.</summary>
    private static async Task<int> ReadUpToAsync(Stream stream, byte[] buffer, CancellationToken cancellationToken)
    {
        int totalRead = 0;
        while (totalRead < buffer.Length)
        {
            // A read returning zero bytes means end of stream; a short read only means the
            // decompressor has more to give, so the loop continues.
            int bytesRead = await stream.ReadAsync(
                buffer.AsMemory(totalRead, buffer.Length - totalRead), cancellationToken).ConfigureAwait(false);
            if (bytesRead == 0) break;
            totalRead += bytesRead;
        }
        return totalRead;
    }

    /// <summary>
    /// Finds the signature record line anywhere in the head:
    /// 'NetScaler Vxx Performance Data', case-insensitive; the version digits
    /// are optional and absent on 10.x captures.
    /// </summary>
    /// <remarks><see cref="RegexOptions.NonBacktracking"/> keeps the scan linear in the head length.</remarks>
    [GeneratedRegex(@"NetScaler (?:V(?<ver>\d{1,3}) )?Performance Data", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase | RegexOptions.ExplicitCapture | RegexOptions.NonBacktracking)]
    private static partial Regex SignatureRegex();
}
