/*
 * Reads libpcap and pcapng captures as a stream of raw packets and turns each packet into one log
 * line. ReadPacketsAsync looks at the first four bytes to pick a reader; each reader reports a
 * damaged or truncated tail as a warning and stops, keeping the packets before it. ParseAsyncCore
 * passes every packet to SynthesizeText, which dissects it through PacketDotNet or falls back to a
 * length-only summary. Failures are counted in two tallies that become at most two warnings at the
 * end of the stream. PcapTransportLayer holds the helper that walks past the IP layer to find a
 * transport or VLAN layer.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Runtime.CompilerServices;
using Garneno.Core.Compression;
using Garneno.Core.Models;
using PacketDotNet;

namespace Garneno.Core.Parsing;

/// <summary>
/// Packet captures in the libpcap (<c>.pcap</c>, µs or ns stamps, either byte order) and pcapng
/// (<c>.pcapng</c>: enhanced and simple packet blocks, per-interface link type and stamp resolution)
/// file formats, possibly compressed. One line per packet: its capture time and a one-line
/// dissection through PacketDotNet (<c>IPv4 10.0.0.1:1234 → 10.0.0.2:80 TCP [SYN] len=60</c>).
/// Packets that cannot be dissected keep a summary line; the failures are reported once, as a
/// summary, after the last packet.
/// </summary>
public sealed class PcapParser : IWarningEmittingParser
{
    /// <summary>
    /// The bytes of this value read the same in either byte order, so a section header can be
    /// recognised before the byte order is known.
    /// </summary>
    private const uint PcapNgSectionHeader = 0x0A0D0D0A;
    private const uint PcapNgInterfaceDescription = 1;
    private const uint PcapNgSimplePacket = 3;
    private const uint PcapNgEnhancedPacket = 6;
    private const uint PcapNgByteOrderMagic = 0x1A2B3C4D;
    /// <summary>
    /// Caps any single record or block length at 256 MiB; a larger length counts as damage rather
    /// than being allocated.
    /// </summary>
    private const int MaxRecordBytes = 256 * 1024 * 1024;

    public string FormatToken => "pcap";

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

    /// <summary>
    /// The line number is each packet's 1-based PacketNumber.
    /// </summary>
    private static async IAsyncEnumerable<LogLine> ParseAsyncCore(string path, Guid sourceId,
        ParseWarningCollector? warnings, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        long packetCount = 0;
        var unsupportedLinkTypeFailures = new DissectionFailureTally();
        var otherFailures = new DissectionFailureTally();
        await foreach (var packet in ReadPacketsAsync(path, warnings, cancellationToken).ConfigureAwait(false))
        {
            packetCount++;
            var text = SynthesizeText(packet.LinkLayer, packet.Data, packet.OrigLen, out var failure);
            if (failure is not null)
            {
                (failure.UnsupportedLinkType ? unsupportedLinkTypeFailures : otherFailures).Add(failure);
            }
            yield return new LogLine(new LineRef(sourceId, packet.PacketNumber), text, packet.Timestamp, packet.RawTimestamp);
        }

        // Failure warnings are added only after the last packet, so a consumer that stops
        // enumerating early gets none.
        if (warnings is not null)
        {
            AddDissectionFailureWarnings(warnings, packetCount, unsupportedLinkTypeFailures, otherFailures);
        }
    }

    /// <summary>Streams the capture's packets without dissecting them. A damaged tail ends the stream with a warning.</summary>
    internal static async IAsyncEnumerable<PcapRawPacket> ReadPacketsAsync(string path, ParseWarningCollector? warnings = null,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // Throws InvalidDataException when the file has fewer than four bytes.
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        var fileName = Path.GetFileName(path);
        await using var stream = DecompressionHelper.OpenDecompressedStream(path);
        var head = new byte[4];
        if (!await FillAsync(stream, head, 4, cancellationToken).ConfigureAwait(false))
        {
            throw new InvalidDataException($"'{fileName}' is empty or too short to be a packet capture.");
        }

        // The pcap reader receives the four bytes already read, because they are its magic number
        // and have been consumed from the stream.
        var packets = BinaryPrimitives.ReadUInt32LittleEndian(head) == PcapNgSectionHeader
            ? ReadPcapNgAsync(stream, fileName, warnings, cancellationToken)
            : ReadPcapAsync(stream, head, fileName, warnings, cancellationToken);
        await foreach (var packet in packets.ConfigureAwait(false))
        {
            yield return packet;
        }
    }

    private static async IAsyncEnumerable<PcapRawPacket> ReadPcapAsync(Stream stream, byte[] magic, string fileName,
        ParseWarningCollector? warnings, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // The magic is read little-endian, so a file written big-endian shows the byte-swapped
        // values. The 0x...3C4D forms mark nanosecond stamps.
        var (bigEndian, nanos) = BinaryPrimitives.ReadUInt32LittleEndian(magic) switch
        {
            0xA1B2C3D4 => (false, false),
            0xA1B23C4D => (false, true),
            0xD4C3B2A1 => (true, false),
            0x4D3CB2A1 => (true, true),
            _ => throw new InvalidDataException($"'{fileName}' is not a pcap or pcapng capture (unknown magic number)."),
        };
        // These are the remaining 20 bytes of the 24-byte file header. The link type sits at their
        // offset 16, and only its low 16 bits are kept.
        var header = new byte[20];
        if (!await FillAsync(stream, header, 20, cancellationToken).ConfigureAwait(false))
        {
            throw new InvalidDataException($"'{fileName}' ends inside its pcap file header.");
        }
        var linkLayer = (LinkLayers)(U32(header.AsSpan(16), bigEndian) & 0xFFFF);

        // Each record header holds seconds, the fraction, the captured length and the original
        // length, four 32-bit fields in the file's byte order.
        var record = new byte[16];
        long number = 0;
        while (await FillAsync(stream, record, 16, cancellationToken).ConfigureAwait(false))
        {
            var seconds = U32(record, bigEndian);
            var fraction = U32(record.AsSpan(4), bigEndian);
            var captured = U32(record.AsSpan(8), bigEndian);
            var original = U32(record.AsSpan(12), bigEndian);
            // An absurd captured length is taken as a damaged header, and reading stops before
            // allocating it.
            if (captured > MaxRecordBytes)
            {
                warnings?.Add($"'{fileName}' has a damaged packet record after packet {number:N0} (length {captured:N0}); the rest was not read.");
                yield break;
            }
            var data = new byte[captured];
            if (!await FillAsync(stream, data, (int)captured, cancellationToken).ConfigureAwait(false))
            {
                warnings?.Add($"'{fileName}' is truncated inside packet {number + 1:N0}; the {number:N0} packets before it were loaded.");
                yield break;
            }
            number++;
            // Ticks are 100 ns. For example, 123456 µs gives 1234560 ticks, and 123456789 ns gives
            // 1234567 ticks with the last two digits dropped.
            var ticks = nanos ? fraction / 100 : fraction * 10L;
            var timestamp = DateTimeOffset.UnixEpoch.AddSeconds(seconds).AddTicks(ticks);
            // The raw stamp keeps the fraction zero-padded to its resolution: 5 s and 42 µs read
            // "5.000042".
            var raw = string.Create(CultureInfo.InvariantCulture, $"{seconds}.{(nanos ? fraction.ToString("D9", CultureInfo.InvariantCulture) : fraction.ToString("D6", CultureInfo.InvariantCulture))}");
            yield return new PcapRawPacket(timestamp, raw, linkLayer, data, original, number);
        }
    }

    /// <summary>
    /// The caller has already consumed the first block type, so blockType starts as a section
    /// header. Each pass reads a block's length and body, then the next block's type. Block types
    /// other than interface description, enhanced packet and simple packet are read and skipped.
    /// </summary>
    private static async IAsyncEnumerable<PcapRawPacket> ReadPcapNgAsync(Stream stream, string fileName,
        ParseWarningCollector? warnings, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        var bigEndian = false;
        var interfaces = new List<(LinkLayers LinkLayer, ulong UnitsPerSecond)>();
        var lengthBytes = new byte[4];
        long number = 0;
        var blockType = PcapNgSectionHeader;
        while (true)
        {
            if (!await FillAsync(stream, lengthBytes, 4, cancellationToken).ConfigureAwait(false))
                break;
            byte[] body;
            // This first read is only provisional; the length is read again once the byte order of
            // this block is known.
            var total = BinaryPrimitives.ReadUInt32LittleEndian(lengthBytes);
            if (blockType == PcapNgSectionHeader)
            {
                // The byte-order magic that follows the length decides how every later field reads.
                var magic = new byte[4];
                if (!await FillAsync(stream, magic, 4, cancellationToken).ConfigureAwait(false)) break;
                // Any magic other than the little-endian form is taken as big-endian, and the
                // value is not checked further.
                bigEndian = BinaryPrimitives.ReadUInt32LittleEndian(magic) != PcapNgByteOrderMagic;
                total = U32(lengthBytes, bigEndian);
                // Interface ids count from zero within each section, so a new section discards the
                // previous list.
                interfaces.Clear();
                if (total < 16 || total > MaxRecordBytes) { Damaged(warnings, fileName, number); yield break; }
                // Type, length and magic are already read, so the body is total minus 12,
                // including the trailing length copy. The minimum of 16 guarantees that copy fits.
                body = new byte[total - 12];
                if (!await FillAsync(stream, body, body.Length, cancellationToken).ConfigureAwait(false)) { Damaged(warnings, fileName, number); yield break; }
            }
            else
            {
                total = U32(lengthBytes, bigEndian);
                if (total < 12 || total > MaxRecordBytes) { Damaged(warnings, fileName, number); yield break; }
                // The body holds everything after type and length, and the block span excludes the
                // 4-byte trailing length.
                body = new byte[total - 8];
                if (!await FillAsync(stream, body, body.Length, cancellationToken).ConfigureAwait(false)) { Damaged(warnings, fileName, number); yield break; }
                var block = body.AsSpan(0, body.Length - 4);
                if (blockType == PcapNgInterfaceDescription && block.Length >= 8)
                {
                    // Link type is at offset 0; options start at offset 8, after the reserved
                    // field and the snap length.
                    interfaces.Add(((LinkLayers)U16(block, bigEndian), InterfaceUnitsPerSecond(block[8..], bigEndian)));
                }
                else if (blockType == PcapNgEnhancedPacket && block.Length >= 20)
                {
                    // The enhanced packet layout is interface id, high and low stamp words,
                    // captured length, original length, then data from offset 20.
                    var iface = (int)U32(block, bigEndian);
                    var stamp = ((ulong)U32(block[4..], bigEndian) << 32) | U32(block[8..], bigEndian);
                    // The captured length is clamped to the bytes actually in the block, so a
                    // too-large field cannot read past it.
                    var captured = (int)Math.Min(U32(block[12..], bigEndian), (uint)(block.Length - 20));
                    // An interface id with no matching description falls back to Ethernet with
                    // microsecond stamps.
                    var (linkLayer, units) = iface < interfaces.Count ? interfaces[iface] : (LinkLayers.Ethernet, 1_000_000UL);
                    number++;
                    // The raw stamp is the undivided 64-bit count, in the interface's own units.
                    yield return new PcapRawPacket(ToTimestamp(stamp, units), stamp.ToString(CultureInfo.InvariantCulture),
                        linkLayer, block.Slice(20, captured).ToArray(), U32(block[16..], bigEndian), number);
                }
                else if (blockType == PcapNgSimplePacket && block.Length >= 4)
                {
                    // A simple packet block has only the original length and no stamp or interface
                    // id. It takes the first interface's link type, and its timestamp stays null.
                    var original = U32(block, bigEndian);
                    var captured = (int)Math.Min(original, (uint)(block.Length - 4));
                    number++;
                    yield return new PcapRawPacket(null, null, interfaces.Count > 0 ? interfaces[0].LinkLayer : LinkLayers.Ethernet,
                        block.Slice(4, captured).ToArray(), original, number);
                }
            }

            var typeBytes = new byte[4];
            // A clean end of file between blocks ends the stream here.
            if (!await FillAsync(stream, typeBytes, 4, cancellationToken).ConfigureAwait(false))
                break;
            // The section header type is tested before converting, because a new section may
            // switch byte order and its type reads the same either way.
            blockType = BinaryPrimitives.ReadUInt32LittleEndian(typeBytes) == PcapNgSectionHeader ? PcapNgSectionHeader : U32(typeBytes, bigEndian);
        }
    }

    /// <summary>The if_tsresol option (code 9) of an interface description: 10^-n, or 2^-n with the high bit set; µs by default.</summary>
    private static ulong InterfaceUnitsPerSecond(ReadOnlySpan<byte> options, bool bigEndian)
    {
        // Options are code, length and a value padded to 4 bytes. Code 0 ends the list, as does an
        // option whose length runs past the span.
        while (options.Length >= 4)
        {
            var code = U16(options, bigEndian);
            var length = U16(options[2..], bigEndian);
            if (code == 0 || options.Length < 4 + length) break;
            if (code == 9 && length >= 1)
            {
                var v = options[4];
                // For example, v=6 gives 10^6 (µs), v=9 gives 10^9 (ns), and v=0x89 gives 2^9=512.
                // The exponents are capped at 63 and 19 to stay within ulong. The result is never
                // zero.
                return (v & 0x80) != 0 ? 1UL << Math.Min(v & 0x7F, 63) : (ulong)Math.Pow(10, Math.Min((int)v, 19));
            }
            // A length of 1 pads to 4, so 8 bytes are skipped.
            options = options[(4 + ((length + 3) & ~3))..];
        }
        return 1_000_000;
    }

    /// <summary>
    /// With 10^9 units, a stamp of 1_500_000_000 gives 1 second plus 5_000_000 ticks (0.5 s).
    /// </summary>
    private static DateTimeOffset? ToTimestamp(ulong stamp, ulong unitsPerSecond)
    {
        var seconds = stamp / unitsPerSecond;
        var ticks = (long)((stamp % unitsPerSecond) * (double)TimeSpan.TicksPerSecond / unitsPerSecond);
        // The cutoff is the largest whole-second offset from the Unix epoch that DateTimeOffset
        // can hold; beyond it the stamp is null.
        return seconds > 253_402_300_799UL ? null : DateTimeOffset.UnixEpoch.AddSeconds(seconds).AddTicks(ticks);
    }

    private static void Damaged(ParseWarningCollector? warnings, string fileName, long number) =>
        warnings?.Add($"'{fileName}' is truncated or damaged after packet {number:N0}; the packets before it were loaded.");

    /// <summary>
    /// One line for a frame: the network and transport layers PacketDotNet finds
    /// (<c>IPv4 a:p → b:q TCP [SYN,ACK] len=60</c>, <c>ARP …</c>, <c>Ethernet 0x88CC …</c>), or, when the
    /// link type is unsupported or the bytes do not dissect, a summary with <paramref name="failure"/> set.
    /// </summary>
    public static string SynthesizeText(LinkLayers linkLayer, byte[] data, uint origLen, out DissectionFailure? failure)
    {
        // NotImplementedException or NotSupportedException is counted as an unsupported link type.
        // ArgumentException, IndexOutOfRangeException or InvalidOperationException is counted as
        // malformed bytes. Any other exception propagates.
        ArgumentNullException.ThrowIfNull(data);
        failure = null;
        Packet packet;
        try
        {
            packet = Packet.ParsePacket(linkLayer, data);
        }
        catch (Exception ex) when (ex is NotImplementedException or NotSupportedException)
        {
            failure = new DissectionFailure(true, $"link type {linkLayer}");
            return string.Create(CultureInfo.InvariantCulture, $"{linkLayer} frame len={origLen}");
        }
        catch (Exception ex) when (ex is ArgumentException or IndexOutOfRangeException or InvalidOperationException)
        {
            failure = new DissectionFailure(false, ex.GetType().Name);
            return string.Create(CultureInfo.InvariantCulture, $"undissected {linkLayer} frame len={origLen}");
        }

        // A VLAN tag prefixes the line, as in "vlan10 IPv4 …".
        var vlan = PcapTransportLayer.FindVlanTag(packet) is { } tag
            ? string.Create(CultureInfo.InvariantCulture, $"vlan{tag.VlanIdentifier} ")
            : string.Empty;
        // IP is tried first, then ARP, then plain Ethernet. A frame that dissects but matches none
        // of these gets a summary without counting as a failure.
        if (packet.Extract<IPPacket>() is { } ip)
        {
            // Every IP version other than IPv6 is labelled IPv4.
            var version = ip.Version == IPVersion.IPv6 ? "IPv6" : "IPv4";
            var transport = PcapTransportLayer.FindTransport(ip);
            return transport switch
            {
                TcpPacket tcp => string.Create(CultureInfo.InvariantCulture,
                    $"{vlan}{version} {ip.SourceAddress}:{tcp.SourcePort} → {ip.DestinationAddress}:{tcp.DestinationPort} TCP [{TcpFlags(tcp)}] len={origLen}"),
                UdpPacket udp => string.Create(CultureInfo.InvariantCulture,
                    $"{vlan}{version} {ip.SourceAddress}:{udp.SourcePort} → {ip.DestinationAddress}:{udp.DestinationPort} UDP len={origLen}"),
                _ => string.Create(CultureInfo.InvariantCulture,
                    $"{vlan}{version} {ip.SourceAddress} → {ip.DestinationAddress} {ip.Protocol} len={origLen}"),
            };
        }
        if (packet.Extract<ArpPacket>() is { } arp)
        {
            return string.Create(CultureInfo.InvariantCulture,
                $"{vlan}ARP {arp.Operation} {arp.SenderProtocolAddress} ({arp.SenderHardwareAddress}) → {arp.TargetProtocolAddress} len={origLen}");
        }
        if (packet is EthernetPacket ethernet)
        {
            return string.Create(CultureInfo.InvariantCulture,
                $"{vlan}Ethernet {ethernet.SourceHardwareAddress} → {ethernet.DestinationHardwareAddress} type=0x{(ushort)ethernet.Type:X4} len={origLen}");
        }
        return string.Create(CultureInfo.InvariantCulture, $"{linkLayer} frame len={origLen}");
    }

    /// <summary>
    /// Flags appear in a fixed order, and only these five are listed. A segment with none of them
    /// renders as "[]".
    /// </summary>
    private static string TcpFlags(TcpPacket tcp)
    {
        var flags = new List<string>(4);
        if (tcp.Synchronize) flags.Add("SYN");
        if (tcp.Acknowledgment) flags.Add("ACK");
        if (tcp.Finished) flags.Add("FIN");
        if (tcp.Reset) flags.Add("RST");
        if (tcp.Push) flags.Add("PSH");
        return string.Join(',', flags);
    }

    /// <summary>Why one packet could not be dissected; <see cref="UnsupportedLinkType"/> separates the two warning families.</summary>
    public sealed record DissectionFailure(bool UnsupportedLinkType, string Reason);

    /// <summary>Counts the failures of one family and keeps the first reason for the summary.</summary>
    public sealed class DissectionFailureTally
    {
        public long Count { get; private set; }
        public string? FirstReason { get; private set; }

        public void Add(DissectionFailure failure)
        {
            ArgumentNullException.ThrowIfNull(failure);
            Count++;
            // Only the first reason is kept; later ones only raise Count.
            FirstReason ??= failure.Reason;
        }
    }

    /// <summary>One warning per failure family that occurred, with its count out of all packets.</summary>
    public static void AddDissectionFailureWarnings(ParseWarningCollector warnings, long packetCount,
        DissectionFailureTally unsupportedLinkTypeFailures, DissectionFailureTally otherFailures)
    {
        // A family with a zero count adds no warning, so a clean capture adds nothing.
        ArgumentNullException.ThrowIfNull(warnings);
        if (unsupportedLinkTypeFailures.Count > 0)
        {
            warnings.Add(string.Create(CultureInfo.InvariantCulture,
                $"{unsupportedLinkTypeFailures.Count:N0} of {packetCount:N0} packet(s) use a link type that cannot be dissected ({unsupportedLinkTypeFailures.FirstReason}); they are listed by length only."));
        }
        if (otherFailures.Count > 0)
        {
            warnings.Add(string.Create(CultureInfo.InvariantCulture,
                $"{otherFailures.Count:N0} of {packetCount:N0} packet(s) could not be dissected (first: {otherFailures.FirstReason}); they are listed by length only."));
        }
    }

    /// <summary>
    /// Returns true only when exactly count bytes arrive. A partial read at end of stream returns
    /// false, and the caller reports truncation.
    /// </summary>
    private static async ValueTask<bool> FillAsync(Stream stream, byte[] buffer, int count, CancellationToken cancellationToken) =>
        await stream.ReadAtLeastAsync(buffer.AsMemory(0, count), count, throwOnEndOfStream: false, cancellationToken).ConfigureAwait(false) == count;

    private static uint U32(ReadOnlySpan<byte> span, bool bigEndian) =>
        bigEndian ? BinaryPrimitives.ReadUInt32BigEndian(span) : BinaryPrimitives.ReadUInt32LittleEndian(span);

    private static ushort U16(ReadOnlySpan<byte> span, bool bigEndian) =>
        bigEndian ? BinaryPrimitives.ReadUInt16BigEndian(span) : BinaryPrimitives.ReadUInt16LittleEndian(span);
}

internal static partial class PcapTransportLayer
{
    /// <summary>The first layer of type <typeparamref name="T"/> in the IP packet's payload chain, bounded.</summary>
    private static T? FindPastIp<T>(IPPacket ip) where T : Packet
    {
        // The search starts at the IP packet's payload, not the IP layer itself, and checks at
        // most MaxLayersPastIp layers before giving null.
        var p = ip.PayloadPacket;
        for (var depth = 0; p is not null && depth < MaxLayersPastIp; depth++, p = p.PayloadPacket)
        {
            if (p is T found)
                return found;
        }
        return null;
    }
}
