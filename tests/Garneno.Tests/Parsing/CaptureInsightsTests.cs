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
        Assert.Contains("of connection attempts (300 of 300 SYNs) saw no SYN-ACK", balance.Statement);
        Assert.Contains(observations, o => o.Key == "unidirectional-flows");
    }
}
