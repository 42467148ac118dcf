/*
 * Forwards every completion request to a wrapped provider with a fixed model: the first overload
 * uses it only when the caller passes no model, while the purpose-based overload always sends it
 * and skips per-purpose model resolution.
 */
using Garneno.Llm;

namespace Garneno.App.Services;

/// <summary>
/// Wraps any <see cref="ILLMProvider"/> and uses a fixed model as the default
/// model on both CompleteAsync overloads.
/// </summary>
internal sealed partial class FixedModelLlmProvider : ILLMProvider
{
    public FixedModelLlmProvider(ILLMProvider inner, string fixedModelId)
    {
        ArgumentNullException.ThrowIfNull(inner);
        ArgumentException.ThrowIfNullOrWhiteSpace(fixedModelId);
        _inner = inner;
        DefaultModel = fixedModelId;
    }

    public string ProviderName => _inner.ProviderName;

    public string ResolveModelForPurpose(LlmPurpose purpose) => DefaultModel;

    public Task<LlmResponse> CompleteAsync(
        string systemPrompt,
        IReadOnlyList<ChatMessage> messages,
        string? model = null,
        int maxOutputTokens = 4096,
        LlmRequestOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        return _inner.CompleteAsync(systemPrompt, messages, model ?? DefaultModel,
            maxOutputTokens, options, cancellationToken);
    }

    public Task<LlmResponse> CompleteAsync(
        LlmPurpose purpose,
        string systemPrompt,
        IReadOnlyList<ChatMessage> messages,
        int? maxOutputTokensOverride = null,
        LlmRequestOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        // A Purpose already set on the caller's options wins over the purpose argument; null
        // options become a fresh record so the purpose still reaches the inner provider.
        var resolvedOptions = (options ?? new LlmRequestOptions()) with { Purpose = options?.Purpose ?? purpose };
        // A null override falls back to 4096, the same default as the other overload.
        return _inner.CompleteAsync(systemPrompt, messages, DefaultModel,
            maxOutputTokensOverride ?? 4096, resolvedOptions, cancellationToken);
    }
}
