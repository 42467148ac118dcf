using Garneno.Agent.Analysis;
using Garneno.Core.Analysis;
using Garneno.Core.EventLogs;
using Garneno.Llm;
using NodaTime;
using Xunit;

namespace Garneno.Tests.Agent;

public class OsEventAnalyzerTests
{
    [Fact]
    public async Task TooFewFindingsWidenTheSearchAndTheAlignmentIsKept()
    {
        // The replies are used in order. The first gives one card, fewer than minFindings of 2, so
        // a second, wider turn runs. Its card is appended, and the first turn's alignment is kept.
        var model = ScriptedLlm.Replying(
            """{"alignment":{"icon":"⚠","headline":"Partly explained","statement":"Disk errors precede the freeze."},"cards":[{"id":"a","title":"Disk errors","markdown":"x"}]}""",
            """{"cards":[{"id":"b","title":"Driver reset","markdown":"y"}]}""");
        var session = new SessionContext(Guid.NewGuid(), [], [], [], [], [], null, null, null, null, null);
        var window = new EventTimeWindow(Instant.FromUtc(2026, 12, 1, 8, 0), Instant.FromUtc(2026, 12, 1, 9, 0));
        var request = new OsEventAnalysisRequest([], window, new EventAnalysisIntent.DescribedIssue("PC freezes"), false);

        var result = await new OsEventAnalyzer(model, null, 4096, null, minFindings: 2).AnalyzeAsync(session, request);

        Assert.Equal(["Disk errors", "Driver reset"], result.Cards.Select(c => c.Title));
        Assert.Equal("Partly explained", result.Alignment?.Headline);
        Assert.Equal(2, model.Turns.Count);
        // The turn labels show the widening order: Targeted first, then SeverityRelaxed.
        Assert.Contains("Targeted", model.Turns[0]);
        Assert.Contains("SeverityRelaxed", model.Turns[1]);
        Assert.Contains("PC freezes", model.Turns[0]);
    }
}
