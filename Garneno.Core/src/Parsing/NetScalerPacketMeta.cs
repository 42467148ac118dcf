namespace Garneno.Core.Parsing;

/// <summary>
/// Per-packet metadata of a NetScaler trace: the trace version, the packet direction, and the
/// core and VLAN when the trace records them.
/// </summary>
public sealed record NetScalerPacketMeta(
    NetScalerTraceVersion Version,
    NetScalerTraceDirection Direction,
    int? CoreId,
    int? Vlan);
