/*
 * Drives ChatAgent end to end with two scripted providers. One throws a rate-limit exception from
 * its purpose-based completion. The other calls the search tool once through the executor the
 * agent passes in, then streams a reply built from the tool's answer. The tests check the order
 * and content of the resulting event stream: a failure must end in an error event followed by a
 * done event, and a tool section must come before the streamed text.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using Garneno.Agent;
using Garneno.Agent.Tools;
using Garneno.Core.Analysis;
using Garneno.Core.Models;
using Garneno.Llm;
using Xunit;

namespace Garneno.Tests.Agent;

public class ChatAgentTests
{
    /// <summary>A tool-calling model that searches for "timeout" once, then answers with the tool's count.</summary>
    private sealed class SearchingModel : IToolAwareLLMProvider
    {
        /// <summary>
        /// Filled on the streaming call with the names of the tools the agent offered, so the test
        /// can check that search was among them.
        /// </summary>
        public IReadOnlyList<string> OfferedTools { get; private set; } = [];
        public string ProviderName => "scripted";
        public string DefaultModel => "scripted-1";
        public bool SupportsTools => true;
        public bool SupportsServerTools => false;

        public async IAsyncEnumerable<LlmDelta> CompleteWithToolsStreamingAsync(LlmPurpose purpose, string systemPrompt,
            IReadOnlyList<ChatMessage> messages, IReadOnlyList<ToolDefinition> tools,
            Func<string, JsonElement, CancellationToken, Task<string>> toolExecutor, int? maxOutputTokensOverride = null,
            LlmRequestOptions? options = null, [EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            OfferedTools = tools.Select(t => t.Name).ToList();
            // Goes through the agent's own executor, so the search runs against the context given
            // to RespondAsync. The JSON result carries a Count property.
            var result = await toolExecutor("search", JsonDocument.Parse("""{"query":"timeout"}""").RootElement, cancellationToken);
            var count = JsonDocument.Parse(result).RootElement.GetProperty("Count").GetInt32();
            // The sentence arrives in two deltas, so the test sees the AgentText pieces
            // concatenate to the full answer. The last delta carries token usage and the stop
            // reason that AgentDone must report.
            yield return new LlmDelta(Text: "Found ");
            yield return new LlmDelta(Text: $"{count} timeout line(s).");
            yield return new LlmDelta(Usage: new TokenUsage(50, 10), StopReason: "end_turn");
        }

        /// <summary>
        /// Only the purpose-based streaming tool call is scripted; this and every other completion
        /// member throw NotSupportedException.
        /// </summary>
        public Task<LlmResponse> CompleteAsync(string? systemPrompt, IReadOnlyList<ChatMessage> messages, string? model = null,
            int maxTokens = 4096, LlmRequestOptions? options = null, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task<LlmResponse> CompleteAsync(LlmPurpose purpose, string? system, IReadOnlyList<ChatMessage> messages,
            int? maxTokens = null, LlmRequestOptions? options = null, CancellationToken ct = default) => throw new NotSupportedException();
        public Task<LlmResponse> CompleteWithToolsAsync(string systemPrompt, IReadOnlyList<ChatMessage> messages, IReadOnlyList<ToolDefinition> tools,
            Func<string, JsonElement, CancellationToken, Task<string>> toolExecutor, string? model = null, int maxOutputTokens = 4096,
            LlmRequestOptions? options = null, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public IAsyncEnumerable<LlmDelta> CompleteWithToolsStreamingAsync(string systemPrompt, IReadOnlyList<ChatMessage> messages,
            IReadOnlyList<ToolDefinition> tools, Func<string, JsonElement, CancellationToken, Task<string>> toolExecutor, string? model = null,
            int maxOutputTokens = 4096, LlmRequestOptions? options = null, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public IAsyncEnumerable<LlmDelta> CompleteWithServerToolsStreamingAsync(LlmPurpose purpose, string systemPrompt, IReadOnlyList<ChatMessage> messages,
            IReadOnlyList<ToolDefinition> tools, IReadOnlyList<ServerToolDefinition> serverTools, Func<string, JsonElement, CancellationToken, Task<string>> toolExecutor,
            IOutboundQueryObserver? queryObserver = null, IOutboundQueryScrubber? queryScrubber = null, int? maxOutputTokensOverride = null,
            LlmRequestOptions? options = null, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task<LlmResponse> CompleteWithServerToolsAsync(LlmPurpose purpose, string systemPrompt, IReadOnlyList<ChatMessage> messages,
            IReadOnlyList<ServerToolDefinition> serverTools, IOutboundQueryObserver? queryObserver = null, int? maxOutputTokensOverride = null,
            LlmRequestOptions? options = null, CancellationToken cancellationToken = default) => throw new NotSupportedException();
    }

    private sealed class Settings : IAgentSettingsSnapshotProvider
    {
        /// <summary>
        /// A fixed snapshot, so the tests do not depend on stored settings.
        /// </summary>
        public Task<AgentSettingsSnapshot> GetSnapshotAsync(CancellationToken cancellationToken = default)
            => Task.FromResult(new AgentSettingsSnapshot(4096, false, 4096, 2, 5));
    }

    private sealed class NoManifest : ICapabilityManifestSource
    {
        /// <summary>
        /// No capability sections: the tool catalog needs a manifest source, but these tests ask
        /// for no capabilities.
        /// </summary>
        public IReadOnlyList<CapabilityManifestSection> Sections => [];
    }

    /// <summary>
    /// Implements only ILLMProvider, not the tool-aware interface. Its purpose-based CompleteAsync
    /// always fails with status 429 and a 30-second retry delay.
    /// </summary>
    private sealed class RateLimitedModel : ILLMProvider
    {
        public string ProviderName => "scripted";
        public string DefaultModel => "scripted-1";

        public Task<LlmResponse> CompleteAsync(string? systemPrompt, IReadOnlyList<ChatMessage> messages, string? model = null,
            int maxTokens = 4096, LlmRequestOptions? options = null, CancellationToken cancellationToken = default) => throw new NotSupportedException();

        public Task<LlmResponse> CompleteAsync(LlmPurpose purpose, string? system, IReadOnlyList<ChatMessage> messages,
            int? maxTokens = null, LlmRequestOptions? options = null, CancellationToken ct = default)
            => throw new LlmRateLimitedException("slow down", 429, TimeSpan.FromSeconds(30));
    }

    [Fact]
    public async Task AFailedCallEndsTheTurnWithAnErrorEvent()
    {
        var events = new List<AgentEvent>();
        // No tool registry is passed, so this turn offers the model no tools.
        await foreach (var e in new ChatAgent(new RateLimitedModel(), null, null, 4096, null, new Settings())
            .RespondAsync("You are LILA.", [ChatMessage.User("hello")]))
        {
            events.Add(e);
        }

        // The last two events must be the error and then the done event. The exception's kind and
        // its 30-second delay have to survive as Kind and RetryAfter.
        var error = Assert.IsType<AgentError>(events[^2]);
        Assert.Equal((LlmErrorKind.RateLimited, TimeSpan.FromSeconds(30)), (error.Kind, error.RetryAfter));
        Assert.Equal("error", Assert.IsType<AgentDone>(events[^1]).Reason);
    }

    [Fact]
    public async Task OneSearchToolCallThenTheStreamedAnswer()
    {
        var source = Guid.NewGuid();
        // An empty session, so the search sees only the two lines handed to the adapter.
        var session = new SessionContext(Guid.NewGuid(), [], [], [], [], [], null, null, null, null, null);
        var context = new AgentContextAdapter(session,
            [new LogLine(new LineRef(source, 3), "db timeout after 30s", null, null), new LogLine(new LineRef(source, 4), "ok", null, null)]);
        var model = new SearchingModel();
        // The full catalog is registered, so the check on OfferedTools shows that search is among
        // the tools handed to the model.
        var registry = new AgentToolRegistry(AgentToolCatalog.CreateAll(new NoManifest(), new Garneno.Correlation.CorrelationService()));
        var agent = new ChatAgent(model, registry, null, 4096, null, new Settings());

        var events = new List<AgentEvent>();
        await foreach (var e in agent.RespondAsync("You are LILA.", [ChatMessage.User("any timeouts?")], context))
        {
            events.Add(e);
        }

        Assert.Contains("search", model.OfferedTools);
        // Exactly one tool section holding one call, and it must precede the first text event.
        var section = Assert.Single(events.OfType<AgentToolSection>());
        Assert.Equal("search", Assert.Single(section.Calls).ToolName);
        Assert.Equal("Found 1 timeout line(s).", string.Concat(events.OfType<AgentText>().Select(t => t.Text)));
        Assert.Equal("end_turn", Assert.IsType<AgentDone>(events[^1]).Reason);
        Assert.True(events.IndexOf(section) < events.FindIndex(e => e is AgentText));
    }
}
