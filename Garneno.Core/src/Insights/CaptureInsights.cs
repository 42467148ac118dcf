using System;
using System.Collections.Generic;

namespace Garneno.Core.Insights;

/// <summary>
/// Fact-grade survey of a decoded capture: totals and time span, per-cast-mode frame/byte counts, the
/// observed locations of the operating MAC subspaces, the foreign unicast traffic attributed to sources
/// outside them, the busiest source, destination and foreign-destination MACs, a throughput timeline with
/// its 95th percentiles, and per-protocol frame counts.
/// </summary>
/// <param name="Unicast">Frame and byte counts of unicast traffic.</param>
/// <param name="Ownership">Observed locations of the operating MAC subspaces.</param>
/// <param name="ForeignUnicast">Unicast counts attributed to sources outside the operating MAC subspaces.</param>
/// <param name="TopForeignDestinations">
/// The ranked foreign-traffic destinations, the per-destination detail behind <paramref name="ForeignUnicast"/>.
/// </param>
/// <param name="L3ProtocolFrames">Frame count per L3 protocol.</param>
/// <param name="L4ProtocolFrames">Frame count per L4 protocol.</param>
/// <param name="WrappedNsprRecords">Count of wrapped NSPR records.</param>
/// <param name="Protocol">Structured protocol statistics; <see langword="null"/> when none were supplied.</param>
public sealed record CaptureInsights(
    long TotalFrames,
    long TotalBytes,
    DateTimeOffset? FirstTimestampUtc,
    DateTimeOffset? LastTimestampUtc,
    double SpanSeconds,
    CastCounts Unicast,
    CastCounts Broadcast,
    CastCounts Multicast,
    MacOwnership Ownership,
    CastCounts ForeignUnicast,
    double ForeignFrameShare,
    double ForeignByteShare,
    long UnattributedUnicastFrames,
    long UnattributedUnicastBytes,
    IReadOnlyList<MacTraffic> TopSourceMacs,
    IReadOnlyList<MacTraffic> TopDestinationMacs,
    IReadOnlyList<ForeignDestination> TopForeignDestinations,
    ThroughputTimeline Timeline,
    double ThroughputP95Mbps,
    double ForeignP95Mbps,
    IReadOnlyDictionary<string, long> L3ProtocolFrames,
    IReadOnlyDictionary<string, long> L4ProtocolFrames,
    int TrackedMacCount,
    long UntrackedMacFrames,
    long WrappedNsprRecords,
    CaptureProtocolStatistics? Protocol = null)
{
    /// <summary>
    /// The structured protocol statistics, or <see cref="CaptureProtocolStatistics.Empty"/> when none were supplied.
    /// </summary>
    public CaptureProtocolStatistics ProtocolStatistics => Protocol ?? CaptureProtocolStatistics.Empty;
}
