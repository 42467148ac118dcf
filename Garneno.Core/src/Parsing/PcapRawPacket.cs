using PacketDotNet;

namespace Garneno.Core.Parsing;

/// <summary>
/// One captured frame as read from a capture file, before dissection: its arrival time (null when
/// the record's time could not be represented, with <see cref="TimestampWarning"/> saying why), the
/// time as written, the link layer, the captured bytes, the length on the wire and its 1-based
/// number in the capture.
/// </summary>
public sealed record PcapRawPacket(
    DateTimeOffset? Timestamp,
    string? RawTimestamp,
    LinkLayers LinkLayer,
    byte[] Data,
    uint OrigLen,
    long PacketNumber,
    string? TimestampWarning = null);

/// <summary>The NetScaler trace format versions a signature record names.</summary>
public enum NetScalerTraceVersion
{
    Unknown,
    V10,
    V20,
    V25,
    V30,
    V35,
}

/// <summary>The direction a NetScaler trace records for a packet (NSPR operation byte).</summary>
public enum NetScalerTraceDirection
{
    Unknown,
    Tx,
    TxBuffered,
    Rx,
    NewRx,
}
