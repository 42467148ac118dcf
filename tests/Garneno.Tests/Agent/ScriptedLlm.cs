using Garneno.Llm;

namespace Garneno.Tests.Agent;

/// <summary>
/// A model the test scripts: each call gets the next reply (the last one repeats), and the
/// system prompt and user turns it received are kept.
/// </summary>
internal sealed class ScriptedLlm(params Func<LlmResponse>[] replies) : ILLMProvider
{
    public string? SystemPrompt { get; private set; }
    public List<string> Turns { get; } = [];
    public string? LastTurn => Turns.Count == 0 ? null : Turns[^1];
    public string ProviderName => "scripted";
    public string DefaultModel => "scripted-1";

    /// <summary>Replies with these texts in turn, each ended normally.</summary>
    public static ScriptedLlm Replying(params string[] texts)
        => new([.. texts.Select(text => (Func<LlmResponse>)(() => new LlmResponse(text, "end_turn", new TokenUsage(40, 20))))]);

    public Task<LlmResponse> CompleteAsync(string? systemPrompt, IReadOnlyList<ChatMessage> messages, string? model = null,
        int maxTokens = 4096, LlmRequestOptions? options = null, CancellationToken cancellationToken = default)
        => CompleteAsync(LlmPurpose.Analysis, systemPrompt, messages, maxTokens, options, cancellationToken);

    public Task<LlmResponse> CompleteAsync(LlmPurpose purpose, string? system, IReadOnlyList<ChatMessage> messages,
        int? maxTokens = null, LlmRequestOptions? options = null, CancellationToken ct = default)
    {
        SystemPrompt = system;
        Turns.Add(messages[^1].Content);
        return Task.FromResult(replies[Math.Min(Turns.Count, replies.Length) - 1]());
    }
}
