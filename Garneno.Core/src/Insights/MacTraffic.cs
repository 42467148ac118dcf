namespace Garneno.Core.Insights;

/// <summary>One MAC address with its place in the capture's traffic — the reference side a
/// <see cref="Topology.TopologyMapBuilder"/> can pair with <see cref="ProtocolTally.MacTraffic"/>
/// + <see cref="ProtocolTally.MacOtherFrames"/> to render an inventory sub-node as
/// "observed X of the capture's Y frames at this device".</summary>
/// <param name="Mac">Normalized lower-case, colon-separated MAC text (no analysis coupling).</param>
/// <param name="Frames">Count of top-level frames this MAC appeared as destination or source in.</param>
/// <param name="Bytes">Aggregate <c>FrameSummary.Length</c> octets across those frames.</param>
public sealed record MacTraffic(string Mac, long Frames, long Bytes);
