using Garneno.Agent.Analysis;
using Garneno.Core.Analysis;
using Garneno.Core.Models;
using Garneno.Llm;
using Xunit;

namespace Garneno.Tests.Agent;

public class DetectionAndReportTests
{
    [Fact]
    public async Task VeeamLogIsLabelledFromItsSample()
    {
        var path = Path.Combine(Path.GetTempPath(), $"garneno-{Guid.NewGuid():N}.log");
        await File.WriteAllLinesAsync(path,
        [
            "[01.12.2026 10:00:01] <01> Info     Job [Daily VMs] started",
            "[01.12.2026 10:04:12] <07> Error    Failed to create VM snapshot: VSS error 0x800423f4",
        ]);
        try
        {
            // The scripted model returns this JSON whatever the prompt says. The assertions then
            // check that logType and confidence come through unchanged, and that the prompt
            // carried both the format hint and a sample of the file.
            var model = ScriptedLlm.Replying("""{"logType":"veeam job log","description":"Veeam Backup & Replication job session log","confidence":0.94}""");
            var result = await new LogTypeDetector(model).DetectAsync(path, "veeam");

            Assert.Equal(("veeam job log", 0.94), (result.LogType, result.Confidence));
            // "veeam" is the second DetectAsync argument, and "VSS error" appears only on the
            // file's second line. Together they show that the hint and the sample both reach the
            // prompt.
            Assert.Contains("Detected format: veeam", model.LastTurn);
            Assert.Contains("VSS error", model.LastTurn);
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public async Task ADetectionSkippedOnItsRetryFailsTheSource()
    {
        var path = Path.Combine(Path.GetTempPath(), $"garneno-{Guid.NewGuid():N}.log");
        await File.WriteAllLinesAsync(path, ["10:00:01 service started"]);
        try
        {
            var detector = new LogTypeDetector(new ScriptedLlm(() => throw new LlmException("down")));
            DetectionDedupeOutcome? outcome = null;
            // Every call to this model throws, so the one input counts as a failed shape and its
            // outcome is reported as failed.
            var report = await LogTypeDetectionDeduper.RunAsync([new DetectionDedupeInput(path, "text")], detector, null, 1, (_, o) => outcome = o);

            Assert.Equal(1, report.FailedShapes);
            Assert.True(outcome?.Failed);
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public async Task ReportSynthesisParsesTheSummaryAndResultingFindings()
    {
        var model = ScriptedLlm.Replying(
            """{"executiveSummary":"Backups failed on one proxy.","resultingFindings":[{"id":"r1","title":"Proxy VSS failures","severity":"error","markdown":"VSS snapshots fail on proxy 2."}]}""");
        // This card is only context for the model. The result cards must come from
        // resultingFindings in the reply.
        var card = new FindingCard("c1", "VSS errors", "⚠", "body", [], [], null, CardScope.File, FindingSeverity.Warning);

        var result = await new ReportSynthesizer(model).SynthesizeAsync(
            new ReportSynthesisInput("Why did backups fail?", new IssueAlignment("⚠", "Partly", "VSS"), [card], []));

        Assert.Equal("Backups failed on one proxy.", result.ExecutiveSummary);
        Assert.Equal("Proxy VSS failures", Assert.Single(result.ResultingCards).Title);
        // The user's question has to reach the synthesis prompt.
        Assert.Contains("Why did backups fail?", model.LastTurn);
    }
}
