namespace Garneno.Core.Insights;

/// <summary>One TCP or UDP port with how many top-level segments carried it (as source or destination,
/// using the same attribution predicate as the port-tally pass): DNS on UDP/53 alongside HTTP on TCP/80 stays separated.
/// </summary>
/// <param name="Protocol"><see cref="LayerData.IPProtocolTcp"/> or <see cref="LayerData.IPProtocolUdp"/> — same strings as <see cref="CaptureInsights.TcpDestinationPortCounts"/>.</param>
/// <param name="Port">IANA service port (destination port for TCP; port-map key for the UDP tally).</param>
/// <param name="Segments">Count of top-level TCP segments or UDP datagrams in that ladder.</param>
public sealed record PortFrameCount(string Protocol, int Port, long Segments);
