using System.Runtime.CompilerServices;
using System.Text.Json;
using Garneno.Llm;
using Garneno.Privacy;
using Garneno.Privacy.Llm;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace Garneno.Tests.Privacy;

public class TokenizingLlmProviderTests
{
    private const string Question = "why does 10.20.30.40 reject alice@contoso.org?";

    /// <summary>A model that answers with the user's message, whole or in two deltas cut inside it.</summary>
    private sealed class EchoModel : ILLMProvider
    {
        public string? Received { get; private set; }
        public string ProviderName => "echo";
        public string DefaultModel => "echo-1";

        public Task<LlmResponse> CompleteAsync(string? systemPrompt, IReadOnlyList<ChatMessage> messages, string? model = null,
            int maxTokens = 4096, LlmRequestOptions? options = null, CancellationToken cancellationToken = default)
        {
            Received = messages[^1].Content;
            return Task.FromResult(new LlmResponse(Received, "end_turn", TokenUsage.Zero));
        }

        public Task<LlmResponse> CompleteAsync(LlmPurpose purpose, string? system, IReadOnlyList<ChatMessage> messages,
            int? maxTokens = null, LlmRequestOptions? options = null, CancellationToken ct = default)
            => CompleteAsync(system, messages, null, 4096, options, ct);

        public async IAsyncEnumerable<LlmDelta> CompleteStreamingAsync(LlmPurpose purpose, string? systemPrompt,
            IReadOnlyList<ChatMessage> messages, int? maxOutputTokensOverride = null, LlmRequestOptions? options = null,
            [EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            Received = messages[^1].Content;
            // Cut two characters into the stand-in for the address.
            var cut = Received.IndexOf(" reject", StringComparison.Ordinal) - 5;
            yield return new LlmDelta(Text: Received[..cut]);
            await Task.Yield();
            yield return new LlmDelta(Text: Received[cut..]);
            yield return new LlmDelta(Usage: TokenUsage.Zero, StopReason: "end_turn");
        }
    }

    /// <summary>A tool-calling model that looks up the address it was asked about and answers with the tool's result.</summary>
    private sealed class ToolModel : IToolAwareLLMProvider
    {
        public string? ToolResultSeen { get; private set; }
        public string ProviderName => "tool";
        public string DefaultModel => "tool-1";
        public bool SupportsTools => true;
        public bool SupportsServerTools => false;

        public async Task<LlmResponse> CompleteWithToolsAsync(string systemPrompt, IReadOnlyList<ChatMessage> messages,
            IReadOnlyList<ToolDefinition> tools, Func<string, JsonElement, CancellationToken, Task<string>> toolExecutor,
            string? model = null, int maxOutputTokens = 4096, LlmRequestOptions? options = null, CancellationToken cancellationToken = default)
        {
            var address = messages[^1].Content.Split(' ')[^1];
            var input = JsonSerializer.SerializeToElement(new { ip = address });
            ToolResultSeen = await toolExecutor("whois", input, cancellationToken);
            return new LlmResponse(ToolResultSeen, "end_turn", TokenUsage.Zero, [new ToolCall("1", "whois", input)]);
        }

        public Task<LlmResponse> CompleteAsync(string? systemPrompt, IReadOnlyList<ChatMessage> messages, string? model = null,
            int maxTokens = 4096, LlmRequestOptions? options = null, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task<LlmResponse> CompleteAsync(LlmPurpose purpose, string? system, IReadOnlyList<ChatMessage> messages,
            int? maxTokens = null, LlmRequestOptions? options = null, CancellationToken ct = default) => throw new NotSupportedException();
        public IAsyncEnumerable<LlmDelta> CompleteWithToolsStreamingAsync(string systemPrompt, IReadOnlyList<ChatMessage> messages,
            IReadOnlyList<ToolDefinition> tools, Func<string, JsonElement, CancellationToken, Task<string>> toolExecutor, string? model = null,
            int maxOutputTokens = 4096, LlmRequestOptions? options = null, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public IAsyncEnumerable<LlmDelta> CompleteWithToolsStreamingAsync(LlmPurpose purpose, string systemPrompt, IReadOnlyList<ChatMessage> messages,
            IReadOnlyList<ToolDefinition> tools, Func<string, JsonElement, CancellationToken, Task<string>> toolExecutor, int? maxOutputTokensOverride = null,
            LlmRequestOptions? options = null, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public IAsyncEnumerable<LlmDelta> CompleteWithServerToolsStreamingAsync(LlmPurpose purpose, string systemPrompt, IReadOnlyList<ChatMessage> messages,
            IReadOnlyList<ToolDefinition> tools, IReadOnlyList<ServerToolDefinition> serverTools, Func<string, JsonElement, CancellationToken, Task<string>> toolExecutor,
            IOutboundQueryObserver? queryObserver = null, IOutboundQueryScrubber? queryScrubber = null, int? maxOutputTokensOverride = null,
            LlmRequestOptions? options = null, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task<LlmResponse> CompleteWithServerToolsAsync(LlmPurpose purpose, string systemPrompt, IReadOnlyList<ChatMessage> messages,
            IReadOnlyList<ServerToolDefinition> serverTools, IOutboundQueryObserver? queryObserver = null, int? maxOutputTokensOverride = null,
            LlmRequestOptions? options = null, CancellationToken cancellationToken = default) => throw new NotSupportedException();
    }

    private sealed class Policy : ITokenizationPolicyProvider
    {
        public TokenizationPolicy GetPolicy() => TokenizationPolicy.CreateDefault();
    }

    private static (TokenizingLlmProvider Provider, EchoModel Model) Build()
    {
        var model = new EchoModel();
        var tokens = new TokenizationService();
        var policy = new Policy();
        return (new TokenizingLlmProvider(model, tokens, policy, NullLogger<TokenizingLlmProvider>.Instance,
            new ContextClaimedValues(tokens, policy)), model);
    }

    [Fact]
    public async Task CompleteAsync_SendsStandInsAndReturnsTheRealValues()
    {
        var (provider, model) = Build();

        var response = await provider.CompleteAsync(LlmPurpose.ChatAgent, "system", [ChatMessage.User(Question)]);

        Assert.DoesNotContain("10.20.30.40", model.Received, StringComparison.Ordinal);
        Assert.DoesNotContain("alice@contoso.org", model.Received, StringComparison.Ordinal);
        Assert.Equal(Question, response.Content);
    }

    [Fact]
    public async Task CompleteStreamingAsync_RestoresAStandInSplitAcrossTwoDeltas()
    {
        var (provider, model) = Build();

        var text = "";
        await foreach (var delta in provider.CompleteStreamingAsync(LlmPurpose.ChatAgent, "system", [ChatMessage.User(Question)]))
        {
            text += delta.Text;
        }

        Assert.DoesNotContain("10.20.30.40", model.Received, StringComparison.Ordinal);
        Assert.Equal(Question, text);
    }

    [Fact]
    public async Task CompleteAsync_ReplacesARememberedValueAfterALowercaseUnicodeEscape()
    {
        const string Wallet = "0x52908400098527886E0F7030069857D2E4169EE7";
        var model = new EchoModel();
        var tokens = new TokenizationService();
        var claimed = new ContextClaimedValues(tokens, new Policy());
        claimed.Seed([$"wallet {Wallet}"], [Wallet]);
        var provider = new TokenizingLlmProvider(model, tokens, new Policy(), NullLogger<TokenizingLlmProvider>.Instance, claimed);

        // The escaped plus ends in a lowercase b right before the value.
        var response = await provider.CompleteAsync(LlmPurpose.ChatAgent, "system", [ChatMessage.User($"{{\"to\":\"\\u002b{Wallet}\"}}")]);

        Assert.DoesNotContain(Wallet, model.Received, StringComparison.Ordinal);
        Assert.Contains(Wallet, response.Content, StringComparison.Ordinal);
    }

    [Fact]
    public async Task CompleteWithToolsAsync_RunsToolsOnRealValuesAndTokenizesTheirResults()
    {
        var model = new ToolModel();
        var tokens = new TokenizationService();
        var provider = new TokenizingLlmProvider(model, tokens, new Policy(), NullLogger<TokenizingLlmProvider>.Instance);
        string? asked = null;

        var response = await provider.CompleteWithToolsAsync("system", [ChatMessage.User("who owns 10.20.30.40")], [],
            (name, input, ct) =>
            {
                asked = input.GetProperty("ip").GetString();
                return Task.FromResult("owner alice@contoso.org");
            });

        Assert.Equal("10.20.30.40", asked);
        Assert.DoesNotContain("alice@contoso.org", model.ToolResultSeen, StringComparison.Ordinal);
        Assert.Equal("owner alice@contoso.org", response.Content);
        Assert.Equal("10.20.30.40", response.ToolCalls![0].Input.GetProperty("ip").GetString());
    }
}
