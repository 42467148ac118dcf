namespace Garneno.Core.Parsing;

/// <summary>
/// A single conversation's aggregate stats from packet-capture flow
/// reconstruction.
/// <para>
/// <see cref="NetScalerMeta"/>, when non-null, holds NetScaler header
/// fields extracted from the flow.
/// </para>
/// </summary>
public sealed record PcapFlow(
    string Protocol,
    string Source,
    string Destination,
    long PacketCount,
    long ByteCount,
    DateTimeOffset? FirstSeen,
    DateTimeOffset? LastSeen)
{
    /// <summary>
    /// Null unless both timestamps are present. It is negative if LastSeen precedes FirstSeen.
    /// </summary>
    public TimeSpan? Duration => (FirstSeen is { } first && LastSeen is { } last) ? last - first : null;

    public string? NetScalerMeta { get; init; }
}
