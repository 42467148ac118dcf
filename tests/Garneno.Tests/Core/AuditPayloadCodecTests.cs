using Garneno.Core.Analysis;
using Garneno.Core.Audit;
using Garneno.Core.Diagnostics;
using Xunit;

namespace Garneno.Tests.Core;

public class AuditPayloadCodecTests
{
    [Fact]
    public void RoutingAndPhasesRoundTripThroughAuditEntries()
    {
        var now = DateTimeOffset.UtcNow;
        var routing = new PlaybookRoutingRecord("first-pass", "fw.log", "panos-traffic", 0.93,
            PlaybookRoutingOutcome.Synthesized, "no playbook matched", "synthesized-panos", PlaybookLayerKind.Synthesized);
        Assert.Equal(routing, AuditPayloadCodec.TryDecodeRouting(AuditPayloadCodec.EncodeRouting(routing, now)));

        var phase = new PhaseRecord("p2", "p1", "preflight", 12.5, 4, new Dictionary<string, string> { ["probeOpens"] = "8" });
        var decoded = AuditPayloadCodec.TryDecodePhase(AuditPayloadCodec.EncodePhase(phase, now));
        Assert.Equal(("p2", "p1", "preflight", 12.5, 4), (decoded!.PhaseId, decoded.ParentPhaseId, decoded.Name, decoded.DurationMs, decoded.PeakConcurrency));
        Assert.Equal("8", decoded.Detail["probeOpens"]);

        var other = new AuditEntry(now, "llm", "called", "x", new Dictionary<string, string> { ["outcome"] = "Matched" });
        Assert.Null(AuditPayloadCodec.TryDecodeRouting(other));
        Assert.Null(AuditPayloadCodec.TryDecodePhase(other));
    }
}
