/*
 * Reads a packet capture once and builds two results from the same packets: a table of
 * conversations and a traffic roll-up from CaptureInsightsAccumulator. Packets come from
 * PcapParser or NetScalerTraceParser without warnings, so any damage warnings are dropped. Each
 * packet reaches the insights first, then FlowTable, which keys conversations by protocol and an
 * ordered endpoint pair so both directions add to one entry. The NetScaler path also attaches a
 * label built from the trace's per-packet metadata.
 */
using System.Globalization;
using Garneno.Core.Insights;
using PacketDotNet;

namespace Garneno.Core.Parsing;

/// <summary>A capture's conversations and its traffic roll-up.</summary>
public sealed record PcapFlowAnalysis(IReadOnlyList<PcapFlow> Flows, CaptureInsights Insights);

/// <summary>
/// Reads a capture once and builds both its conversations (one <see cref="PcapFlow"/> per protocol
/// and endpoint pair, either direction, the first sender as <c>Source</c>; IP endpoints as
/// <c>ip:port</c>) and its <see cref="CaptureInsights"/>. At most <see cref="MaxFlows"/>
/// conversations are kept; later new ones only feed the insights.
/// </summary>
public static class PcapFlowAggregator
{
    /// <summary>
    /// Checked only when a packet would start a new conversation, so conversations already in the
    /// table keep counting after the cap is reached.
    /// </summary>
    public const int MaxFlows = 100_000;

    public static async Task<PcapFlowAnalysis> AggregateWithInsightsAsync(string path, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        var flows = new FlowTable();
        var insights = new CaptureInsightsAccumulator();
        // Insights see every packet, including those FlowTable skips because no endpoints can be
        // found.
        await foreach (var packet in PcapParser.ReadPacketsAsync(path, null, ct).ConfigureAwait(false))
        {
            insights.Add(packet);
            flows.Add(packet, null);
        }
        return new PcapFlowAnalysis(flows.Flows(), insights.Build());
    }

    public static async Task<PcapFlowAnalysis> AggregateNetScalerWithInsightsAsync(string path, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        var flows = new FlowTable();
        var insights = new CaptureInsightsAccumulator();
        await foreach (var packet in NetScalerTraceParser.ReadPacketsAsync(path, null, ct).ConfigureAwait(false))
        {
            insights.Add(packet);
            var meta = packet.Meta;
            // The label is the version followed by optional core and VLAN parts; a packet with
            // CoreId 3 and Vlan 10 gives "<version> core3 vlan10". Only the first packet of a
            // conversation sets it, because Flow stores it at creation.
            flows.Add(packet.Packet, string.Create(CultureInfo.InvariantCulture,
                $"{meta.Version}{(meta.CoreId is { } core ? $" core{core}" : string.Empty)}{(meta.Vlan is { } vlan ? $" vlan{vlan}" : string.Empty)}"));
        }
        return new PcapFlowAnalysis(flows.Flows(), insights.Build());
    }

    private sealed class FlowTable
    {
        /// <summary>
        /// A and B are the two endpoints in ordinal order, not in send order, so replies land in
        /// the same entry as requests.
        /// </summary>
        private readonly Dictionary<(string Protocol, string A, string B), Flow> _flows = new();

        /// <summary>
        /// Source and Destination keep the direction of the first packet seen, while the key stays
        /// order-free.
        /// </summary>
        private sealed class Flow(string protocol, string source, string destination, string? netScalerMeta)
        {
            public string Protocol { get; } = protocol;
            public string Source { get; } = source;
            public string Destination { get; } = destination;
            public string? NetScalerMeta { get; } = netScalerMeta;
            public long Packets { get; set; }
            public long Bytes { get; set; }
            public DateTimeOffset? First { get; set; }
            public DateTimeOffset? Last { get; set; }
        }

        public void Add(PcapRawPacket packet, string? netScalerMeta)
        {
            if (Endpoints(packet) is not var (protocol, source, destination))
            {
                return;
            }
            var key = string.CompareOrdinal(source, destination) <= 0 ? (protocol, source, destination) : (protocol, destination, source);
            if (!_flows.TryGetValue(key, out var flow))
            {
                if (_flows.Count >= MaxFlows) return;
                _flows[key] = flow = new Flow(protocol, source, destination, netScalerMeta);
            }
            flow.Packets++;
            // Counts the original wire length, so captures cut short by a snap length still report
            // full byte totals.
            flow.Bytes += packet.OrigLen;
            // Packets without a timestamp still count toward packets and bytes but do not move
            // First or Last. Min and max are used instead of arrival order because stamps need not
            // rise monotonically.
            if (packet.Timestamp is { } ts)
            {
                if (flow.First is null || ts < flow.First) flow.First = ts;
                if (flow.Last is null || ts > flow.Last) flow.Last = ts;
            }
        }

        /// <summary>
        /// Order follows the dictionary's enumeration; nothing is sorted here.
        /// </summary>
        public IReadOnlyList<PcapFlow> Flows() =>
            [.. _flows.Values.Select(f => new PcapFlow(f.Protocol, f.Source, f.Destination, f.Packets, f.Bytes, f.First, f.Last)
            {
                NetScalerMeta = f.NetScalerMeta,
            })];

        /// <summary>
        /// Returns null when the frame does not dissect, including on unsupported link types, so
        /// such packets are left out of the table.
        /// </summary>
        private static (string Protocol, string Source, string Destination)? Endpoints(PcapRawPacket raw)
        {
            Packet packet;
            try
            {
                packet = Packet.ParsePacket(raw.LinkLayer, raw.Data);
            }
            catch (Exception ex) when (ex is NotImplementedException or NotSupportedException or ArgumentException
                                           or IndexOutOfRangeException or InvalidOperationException)
            {
                return null;
            }

            // TCP and UDP endpoints carry ports; any other IP protocol uses bare addresses with
            // the protocol name, and non-IP Ethernet uses the EtherType with MAC addresses.
            if (packet.Extract<IPPacket>() is { } ip)
            {
                return PcapTransportLayer.FindTransport(ip) switch
                {
                    TcpPacket tcp => ("TCP", $"{ip.SourceAddress}:{tcp.SourcePort}", $"{ip.DestinationAddress}:{tcp.DestinationPort}"),
                    UdpPacket udp => ("UDP", $"{ip.SourceAddress}:{udp.SourcePort}", $"{ip.DestinationAddress}:{udp.DestinationPort}"),
                    _ => (ip.Protocol.ToString(), ip.SourceAddress.ToString(), ip.DestinationAddress.ToString()),
                };
            }
            return packet is EthernetPacket ethernet
                ? (ethernet.Type.ToString(), ethernet.SourceHardwareAddress.ToString(), ethernet.DestinationHardwareAddress.ToString())
                : null;
        }
    }
}
