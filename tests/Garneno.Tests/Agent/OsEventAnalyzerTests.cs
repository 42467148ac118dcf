using Garneno.Agent.Analysis;
using Garneno.Core.Analysis;
using Garneno.Core.EventLogs;
using Garneno.Llm;
using NodaTime;
using Xunit;

namespace Garneno.Tests.Agent;

public class OsEventAnalyzerTests
{
    /// <summary>Answers each call with the next scripted reply and keeps the user turns.</summary>
    private sealed class QueueModel(params string[] replies) : ILLMProvider
    {
        private readonly Queue<string> _replies = new(replies);
        public List<string> Turns { get; } = [];
        public string ProviderName => "scripted";
        public string DefaultModel => "scripted-1";

        public Task<LlmResponse> CompleteAsync(string? systemPrompt, IReadOnlyList<ChatMessage> messages, string? model = null,
            int maxTokens = 4096, LlmRequestOptions? options = null, CancellationToken cancellationToken = default)
            => CompleteAsync(LlmPurpose.Analysis, systemPrompt, messages, maxTokens, options, cancellationToken);

        public Task<LlmResponse> CompleteAsync(LlmPurpose purpose, string? system, IReadOnlyList<ChatMessage> messages,
            int? maxTokens = null, LlmRequestOptions? options = null, CancellationToken ct = default)
        {
            Turns.Add(messages[^1].Content);
            return Task.FromResult(new LlmResponse(_replies.Dequeue(), "end_turn", new TokenUsage(10, 5)));
        }
    }

    [Fact]
    public async Task TooFewFindingsWidenTheSearchAndTheAlignmentIsKept()
    {
        var model = new QueueModel(
            """{"alignment":{"icon":"⚠","headline":"Partly explained","statement":"Disk errors precede the freeze."},"cards":[{"id":"a","title":"Disk errors","markdown":"x"}]}""",
            """{"cards":[{"id":"b","title":"Driver reset","markdown":"y"}]}""");
        var session = new SessionContext(Guid.NewGuid(), [], [], [], [], [], null, null, null, null, null);
        var window = new EventTimeWindow(Instant.FromUtc(2026, 12, 1, 8, 0), Instant.FromUtc(2026, 12, 1, 9, 0));
        var request = new OsEventAnalysisRequest([], window, new EventAnalysisIntent.DescribedIssue("PC freezes"), false);

        var result = await new OsEventAnalyzer(model, null, 4096, null, minFindings: 2).AnalyzeAsync(session, request);

        Assert.Equal(["Disk errors", "Driver reset"], result.Cards.Select(c => c.Title));
        Assert.Equal("Partly explained", result.Alignment?.Headline);
        Assert.Equal(2, model.Turns.Count);
        Assert.Contains("Targeted", model.Turns[0]);
        Assert.Contains("SeverityRelaxed", model.Turns[1]);
        Assert.Contains("PC freezes", model.Turns[0]);
    }
}
