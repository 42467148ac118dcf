using Garneno.Llm;

namespace Garneno.App.Services;

/// <summary>
/// Decorator over an <see cref="ILLMProvider"/> that pins a single model id
/// to calls that don't name one, ignoring whatever the fallback chain picked.
///
/// Built when the user explicitly chooses a model in the UI: the picker
/// shouldn&apos;t silently degrade to a different family if the chosen model
/// errors a step later.
/// </summary>
internal sealed partial class FixedModelLlmProvider : ILLMProvider
{
    public FixedModelLlmProvider(ILLMProvider inner, string fixedModelId)
    {
        ArgumentNullException.ThrowIfNull(inner);
        // This id replaces every missing model, so a blank one would reach the inner provider as a
        // model name.
        ArgumentException.ThrowIfNullOrWhiteSpace(fixedModelId);
        _inner = inner;
        DefaultModel = fixedModelId;
    }

    /// <summary>
    /// Reports the wrapped provider's name, so pinning doesn't appear as a separate provider.
    /// </summary>
    public string ProviderName => _inner.ProviderName;

    // A model named by the caller wins; otherwise the locked one is used.
    public Task<LlmResponse> CompleteAsync(
        string systemPrompt,
        IReadOnlyList<ChatMessage> messages,
        string? model = null,
        int maxOutputTokens = 4096,
        LlmRequestOptions? options = null,
        CancellationToken cancellationToken = default)
        => _inner.CompleteAsync(systemPrompt, messages,
                                model: model ?? DefaultModel,
                                maxOutputTokens: maxOutputTokens,
                                options: options,
                                cancellationToken: cancellationToken);

    /// <summary>
    /// The purpose is dropped and the inner model-named overload is called, so the inner fallback
    /// chain never picks; a null override becomes 4096, matching the other overload's default.
    /// </summary>
    public Task<LlmResponse> CompleteAsync(
        LlmPurpose purpose,
        string systemPrompt,
        IReadOnlyList<ChatMessage> messages,
        int? maxOutputTokensOverride = null,
        LlmRequestOptions? options = null,
        CancellationToken cancellationToken = default)
        => _inner.CompleteAsync(systemPrompt, messages,
                                model: DefaultModel,
                                maxOutputTokens: maxOutputTokensOverride ?? 4096,
                                options: options,
                                cancellationToken: cancellationToken);
}
