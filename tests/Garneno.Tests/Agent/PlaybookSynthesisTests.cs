using Garneno.Agent.Analysis;
using Garneno.Llm;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace Garneno.Tests.Agent;

public class PlaybookSynthesisTests
{
    [Fact]
    public async Task UnknownTypeIsSynthesizedOnceThenResolvesFromTheCache()
    {
        // Each run gets its own folder, so the synthesized-playbook cache starts empty and is
        // removed afterwards.
        var root = Directory.CreateTempSubdirectory("garneno-synth-").FullName;
        try
        {
            var model = ScriptedLlm.Replying(
                """{"insufficient":false,"displayName":"Acme badge reader","aliases":["acme door log"],"promptAddendum":"Look for denied badge swipes and door-held alarms.","knownIssues":["Door held open"],"correlationHints":[],"severityPriors":[{"pattern":"DENIED","severity":"warning"}],"suggestedFollowUps":[]}""");
            using var cache = new SynthesizedPlaybookCache(root, TimeProvider.System, NullLogger<SynthesizedPlaybookCache>.Instance);
            var registry = new SynthesizingPlaybookRegistry(new EmbeddedAnalysisPlaybookRegistry(), cache,
                new PlaybookSynthesizer(model, NullLogger<PlaybookSynthesizer>.Instance));
            // Before synthesis, neither the embedded layer nor the empty cache knows this type.
            Assert.Null(registry.Resolve("acme badge reader", 0.95).Playbook);

            var request = new PlaybookSynthesisRequest("acme badge reader", "door controller events",
                ["<*> badge <*> DENIED door <*>"], ["12:00:01 badge 4711 DENIED door 3"]);
            var first = await registry.ResolveOrSynthesizeAsync(request, "scripted-1");
            // The model has a single scripted reply. The second call must be answered from the
            // cache, which the single recorded turn confirms.
            var second = await registry.ResolveOrSynthesizeAsync(request, "scripted-1");

            Assert.Equal(SynthesisDisposition.Succeeded, first.Disposition);
            Assert.Equal("Acme badge reader", second.Playbook?.DisplayName);
            Assert.Single(model.Turns);
            // A lookup with different casing finds the synthesized entry and reports the
            // synthesized layer as its source.
            var resolved = registry.Resolve("Acme Badge Reader", 0.95);
            Assert.Equal(Garneno.Core.Analysis.PlaybookLayerKind.Synthesized, resolved.ResolvedBy);
        }
        finally
        {
            Directory.Delete(root, recursive: true);
        }
    }

    [Fact]
    public async Task AReplyNamingARealAddressAtTheEndOfASentenceIsRejected()
    {
        // The address is followed by the sentence's final period. The guard must still recognise
        // it and reject the reply.
        var model = ScriptedLlm.Replying(
            """{"insufficient":false,"displayName":"Acme badge reader","promptAddendum":"Denied swipes are reported to 8.8.8.8."}""");
        var synthesizer = new PlaybookSynthesizer(model, NullLogger<PlaybookSynthesizer>.Instance);

        var attempt = await synthesizer.SynthesizeAsync(
            new PlaybookSynthesisRequest("acme badge reader", "door controller events", [], []), CancellationToken.None);

        Assert.Equal(SynthesisDisposition.GuardRejected, attempt.Verdict);
    }

    [Fact]
    public void SourcesRouteToTheDominantPlaybookWithItsCorrelationPlan()
    {
        // The third source has no detected type. It still gets a routing entry, but with no
        // playbook.
        var routing = PlaybookRouting.Resolve(new EmbeddedAnalysisPlaybookRegistry(),
            [("job.log", "veeam", 0.95, 9000), ("proxy-crash.dmp", "windows minidump", 0.9, 50), ("notes.txt", null, 0, 10)],
            0.8, composeCorrelationPlan: true);

        Assert.Equal(3, routing.PerSource.Count);
        Assert.Null(routing.PerSource[2].Playbook);
        Assert.Equal("Veeam Backup & Replication", routing.DominantDisplayName);
        // Composing the plan links the Veeam and crash-dump playbooks, as in the registry test.
        Assert.Single(routing.Guidance!.CorrelationPlan!.Links);
    }
}
