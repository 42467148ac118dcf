/*
 * Builds small synthetic captures and checks them end to end: a libpcap file of SYNs goes through
 * PcapFlowAggregator and the observation registry, and a hand-built NetScaler trace goes through
 * FormatDetector, NetScalerTraceParser and the NetScaler aggregator. Both captures are made from
 * PacketDotNet SYN frames and use the TempDir, WriteCapture and ReadAllAsync helpers from
 * LogFormatTests, so changes to those helpers shift what these asserts expect.
 */
using Garneno.Core.Insights;
using Garneno.Core.Parsing;
using Xunit;

namespace Garneno.Tests.Parsing;

public class CaptureInsightsTests
{
    [Fact]
    public async Task CaptureYieldsConversationsAndTrafficRollUp()
    {
        using var dir = new LogFormatTests.TempDir();
        var path = LogFormatTests.WriteCapture(dir, "syns.pcap", 300);

        var analysis = await PcapFlowAggregator.AggregateWithInsightsAsync(path);

        // Each SYN uses its own source port, so each is its own TCP conversation.
        Assert.Equal(300, analysis.Flows.Count);
        Assert.All(analysis.Flows, f => Assert.Equal("TCP", f.Protocol));
        Assert.Contains(analysis.Flows, f => f.Source == "10.0.0.1:49152" && f.Destination == "10.0.0.2:443" && f.PacketCount == 1);
        Assert.Equal(300, analysis.Insights.TotalFrames);
        Assert.Equal(300, analysis.Insights.ProtocolStatistics.SynSegments);
        Assert.Equal(0, analysis.Insights.ProtocolStatistics.SynAckSegments);

        var observations = ObservationComputerRegistry.Default.Compute(analysis.Insights);
        // 300 SYNs and not one SYN-ACK: every attempt went unanswered.
        var balance = Assert.Single(observations, o => o.Key == "tcp-flag-balance");
        // The phrase is matched as a substring, so rewording the observation text breaks this test
        // even when the counts are still right.
        Assert.Contains("of connection attempts (300 of 300 SYNs) saw no SYN-ACK", balance.Statement);
        Assert.Contains(observations, o => o.Key == "unidirectional-flows");
    }

    [Fact]
    public async Task NetScalerTraceIsDetectedDissectedAndAggregated()
    {
        using var dir = new LogFormatTests.TempDir();
        var tcp = new PacketDotNet.TcpPacket(49152, 443) { Synchronize = true };
        var ip = new PacketDotNet.IPv4Packet(System.Net.IPAddress.Parse("10.0.0.1"), System.Net.IPAddress.Parse("10.0.0.2")) { PayloadPacket = tcp };
        var frame = new PacketDotNet.EthernetPacket(
            System.Net.NetworkInformation.PhysicalAddress.Parse("00-11-22-33-44-55"),
            System.Net.NetworkInformation.PhysicalAddress.Parse("66-77-88-99-AA-BB"),
            PacketDotNet.EthernetType.IPv4) { PayloadPacket = ip };
        // Recomputes the IPv4 header's derived fields so that frame.Bytes carries them.
        ip.UpdateCalculatedValues();
        var signature = System.Text.Encoding.ASCII.GetBytes("NetScaler V35 Performance Data");
        var time = new DateTimeOffset(2024, 3, 5, 10, 20, 30, TimeSpan.Zero);
        // An NSPR V35 packet record: type, length, ns timestamp at 4, wire length at 20, vlan 22,
        // core 24, header length 26, operation (0x01 = RX) at 29, then the frame.
        var record = new byte[30 + frame.Bytes.Length];
        record[0] = 0xAD;
        // The record length is a single byte, so this layout only works while the 30-byte header
        // plus the frame stays under 256 bytes.
        record[1] = (byte)record.Length;
        // Milliseconds times 1,000,000 gives the nanosecond stamp, and the parsed line must round
        // back to time exactly.
        BitConverter.TryWriteBytes(record.AsSpan(4), (ulong)(time.ToUnixTimeMilliseconds() * 1_000_000));
        BitConverter.TryWriteBytes(record.AsSpan(20), (ushort)frame.Bytes.Length);
        BitConverter.TryWriteBytes(record.AsSpan(26), (ushort)30);
        record[29] = 0x01;
        frame.Bytes.CopyTo(record, 30);
        var path = Path.Combine(dir.Path, "nstrace1.cap");
        // The file opens with a signature record: type 0x01, then a length that counts those two
        // bytes plus the text, then the text, followed directly by the packet record.
        await File.WriteAllBytesAsync(path, [0x01, (byte)(signature.Length + 2), .. signature, .. record]);

        Assert.Equal("netscaler-trace", await new FormatDetector().DetectAsync(path));
        var lines = await LogFormatTests.ReadAllAsync(new NetScalerTraceParser(), path);
        var packet = Assert.Single(lines);
        Assert.Equal(time, packet.TimestampUtc);
        Assert.StartsWith("[RX core0 vlan0] IPv4 10.0.0.1:49152 → 10.0.0.2:443 TCP [SYN]", packet.Text);

        var analysis = await PcapFlowAggregator.AggregateNetScalerWithInsightsAsync(path);
        Assert.Equal("V35 core0 vlan0", Assert.Single(analysis.Flows).NetScalerMeta);
        Assert.Equal(1, analysis.Insights.TotalFrames);
    }
}
