/*
 * Finds a packet's 802.1Q VLAN layer and its transport layer, and cuts the transport payload from
 * the backing byte array, bounded by the segment's BytesLength and, for UDP, by the length
 * declared in the header.
 */
using System.Buffers.Binary;

namespace Garneno.Core.Parsing;

internal static partial class PcapTransportLayer
{
    private const int UdpHeaderLength = 8;
    private const int UdpLengthOffset = 4;
    private const int MaxLayersPastIp = 16;

    internal static PacketDotNet.Ieee8021QPacket? FindVlanTag(PacketDotNet.Packet root)
    {
        // Searches only the layers before IP and returns the first 802.1Q one.
        for (var p = root; p is not null and not PacketDotNet.IPPacket; p = p.PayloadPacket)
        {
            if (p is PacketDotNet.Ieee8021QPacket vlan)
                return vlan;
        }
        return null;
    }

    internal static PacketDotNet.TransportPacket? FindTransport(PacketDotNet.IPPacket ip) =>
        FindPastIp<PacketDotNet.TransportPacket>(ip);

    internal static ReadOnlySpan<byte> Payload(PacketDotNet.TransportPacket transport)
    {
        var segment = transport.HeaderSegment;
        var bytes = segment.Bytes;
        var end = segment.Offset + segment.Length;
        var limit = Math.Min(segment.BytesLength, bytes.Length);

        if (transport is PacketDotNet.UdpPacket
            && segment.Offset + UdpLengthOffset + sizeof(ushort) <= bytes.Length)
        {
            var declared = BinaryPrimitives.ReadUInt16BigEndian(
                bytes.AsSpan(segment.Offset + UdpLengthOffset));
            // Example: a header at offset 42 that declares 20 gives limit 62 and end 50, so the
            // payload is 12 bytes.
            if (declared >= UdpHeaderLength)
                limit = Math.Min(limit, segment.Offset + declared);
        }

        // Empty when the header ends at or past the limit.
        return end >= limit ? [] : bytes.AsSpan(end, limit - end);
    }
}
