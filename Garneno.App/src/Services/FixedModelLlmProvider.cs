using Garneno.Llm;

namespace Garneno.App.Services;

/// <summary>
/// An <see cref="ILLMProvider"/> that answers every model selection with one fixed model id.
///
/// Purpose routing is preserved end to end: one underlying provider serves every purpose exactly as
/// before, only its answer (and, for the purpose-taking overload, its fallback) changes.
/// </summary>
internal sealed partial class FixedModelLlmProvider : ILLMProvider
{
    private readonly ILLMProvider _inner;

    public FixedModelLlmProvider(ILLMProvider inner, string fixedModelId)
    {
        ArgumentNullException.ThrowIfNull(inner);
        ArgumentException.ThrowIfNullOrWhiteSpace(fixedModelId);
        _inner = inner;
        DefaultModel = fixedModelId;
    }

    public string ProviderName => _inner.ProviderName;

    /// <summary>The fixed model id every selection answers with.</summary>
    public string DefaultModel { get; }

    public string ResolveModelForPurpose(LlmPurpose purpose)
        => DefaultModel;

    /// <summary>
    /// An explicit model argument still wins here; only a null model falls back to the fixed id.
    /// </summary>
    public Task<LlmResponse> CompleteAsync(
        string systemPrompt,
        IReadOnlyList<ChatMessage> messages,
        string? model = null,
        int maxOutputTokens = 4096,
        LlmRequestOptions? options = null,
        CancellationToken cancellationToken = default)
        => _inner.CompleteAsync(systemPrompt, messages, model ?? DefaultModel, maxOutputTokens, options, cancellationToken);

    public Task<LlmResponse> CompleteAsync(
        LlmPurpose purpose,
        string systemPrompt,
        IReadOnlyList<ChatMessage> messages,
        int? maxOutputTokensOverride = null,
        LlmRequestOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        // A Purpose already set on the options is kept, and the argument fills it only when
        // absent; the with expression copies, so the caller's options stay unchanged.
        var bounded = (options ?? new LlmRequestOptions()) with { Purpose = options?.Purpose ?? purpose };
        // A null override becomes 4,096, matching the other overload's default cap.
        return _inner.CompleteAsync(systemPrompt, messages, DefaultModel, maxOutputTokensOverride ?? 4_096, bounded, cancellationToken);
    }
}
