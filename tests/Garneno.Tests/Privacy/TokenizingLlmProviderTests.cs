using System.Runtime.CompilerServices;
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
}
