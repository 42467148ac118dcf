using Garneno.Agent.Analysis;
using Garneno.Core.Analysis;
using Garneno.Core.Models;
using Garneno.Llm;
using Xunit;

namespace Garneno.Tests.Agent;

public class DetectionAndReportTests
{
    /// <summary>Answers every call with one reply and keeps the last user turn.</summary>
    private sealed class OneReply(string reply) : ILLMProvider
    {
        public string? LastTurn { get; private set; }
        public string ProviderName => "scripted";
        public string DefaultModel => "scripted-1";

        public Task<LlmResponse> CompleteAsync(string? systemPrompt, IReadOnlyList<ChatMessage> messages, string? model = null,
            int maxTokens = 4096, LlmRequestOptions? options = null, CancellationToken cancellationToken = default)
            => CompleteAsync(LlmPurpose.Analysis, systemPrompt, messages, maxTokens, options, cancellationToken);

        public Task<LlmResponse> CompleteAsync(LlmPurpose purpose, string? system, IReadOnlyList<ChatMessage> messages,
            int? maxTokens = null, LlmRequestOptions? options = null, CancellationToken ct = default)
        {
            LastTurn = messages[^1].Content;
            return Task.FromResult(new LlmResponse(reply, "end_turn", new TokenUsage(40, 20)));
        }
    }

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
            var model = new OneReply("""{"logType":"veeam job log","description":"Veeam Backup & Replication job session log","confidence":0.94}""");
            var result = await new LogTypeDetector(model).DetectAsync(path, "veeam");

            Assert.Equal(("veeam job log", 0.94), (result.LogType, result.Confidence));
            Assert.Contains("Detected format: veeam", model.LastTurn);
            Assert.Contains("VSS error", model.LastTurn);
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public async Task ReportSynthesisParsesTheSummaryAndResultingFindings()
    {
        var model = new OneReply(
            """{"executiveSummary":"Backups failed on one proxy.","resultingFindings":[{"id":"r1","title":"Proxy VSS failures","severity":"error","markdown":"VSS snapshots fail on proxy 2."}]}""");
        var card = new FindingCard("c1", "VSS errors", "⚠", "body", [], [], null, CardScope.File, FindingSeverity.Warning);

        var result = await new ReportSynthesizer(model).SynthesizeAsync(
            new ReportSynthesisInput("Why did backups fail?", new IssueAlignment("⚠", "Partly", "VSS"), [card], []));

        Assert.Equal("Backups failed on one proxy.", result.ExecutiveSummary);
        Assert.Equal("Proxy VSS failures", Assert.Single(result.ResultingCards).Title);
        Assert.Contains("Why did backups fail?", model.LastTurn);
    }
}
