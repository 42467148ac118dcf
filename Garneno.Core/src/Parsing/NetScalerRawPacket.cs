namespace Garneno.Core.Parsing;

/// <summary>
/// A raw captured packet together with its NetScaler per-packet metadata.
/// </summary>
internal sealed record NetScalerRawPacket(
    PcapRawPacket Packet,
    NetScalerPacketMeta Meta);
