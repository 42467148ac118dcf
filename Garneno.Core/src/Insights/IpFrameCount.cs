namespace Garneno.Core.Insights;

/// <summary>One IP address with how many top-level frames carried it — the reference side a
/// <see cref="Topology.TopologyMapBuilder"/> pairs with <see cref="ProtocolTally.IpFrames"/>
/// tallies to render an inventory sub-node as "observed X of their Y frames".</summary>
/// <param name="Ip">Dotted-quad text, or another normalized address form.</param>
/// <param name="Frames">Count of top-level frames this address appeared in.</param>
public sealed record IpFrameCount(string Ip, long Frames);
