using System.Runtime.CompilerServices;

namespace Garneno.Llm;

/// <summary>
/// The one seam every AI job goes through: a chat completion against a provider's model, by model
/// id or by <see cref="LlmPurpose"/>, whole or streamed.
/// </summary>
public interface ILLMProvider
{
    /// <summary>Short provider name (e.g. "anthropic", "openai-compatible", "no-api-key").</summary>
    string ProviderName { get; }

    /// <summary>The model a call without an explicit model runs on.</summary>
    string DefaultModel { get; }

    /// <summary>The model a purpose-routed call runs on; the default model unless overridden.</summary>
    string ResolveModelForPurpose(LlmPurpose purpose) => DefaultModel;

    /// <summary>One completion on a named model (null = <see cref="DefaultModel"/>).</summary>
    Task<LlmResponse> CompleteAsync(
        string? systemPrompt,
        IReadOnlyList<ChatMessage> messages,
        string? model = null,
        int maxTokens = 4096,
        LlmRequestOptions? options = null,
        CancellationToken cancellationToken = default);

    /// <summary>One completion routed by purpose.</summary>
    Task<LlmResponse> CompleteAsync(
        LlmPurpose purpose,
        string? system,
        IReadOnlyList<ChatMessage> messages,
        int? maxTokens = null,
        LlmRequestOptions? options = null,
        CancellationToken ct = default);

    /// <summary>Streamed completion routed by purpose. Without a streaming transport the whole
    /// reply arrives as one text delta followed by the final delta.</summary>
    IAsyncEnumerable<LlmDelta> CompleteStreamingAsync(
        LlmPurpose purpose,
        string? systemPrompt,
        IReadOnlyList<ChatMessage> messages,
        int? maxOutputTokensOverride = null,
        LlmRequestOptions? options = null,
        CancellationToken cancellationToken = default)
        => LlmDelta.FromResponseAsync(
            ct => CompleteAsync(purpose, systemPrompt, messages, maxOutputTokensOverride, options, ct),
            cancellationToken);

    /// <summary>Streamed completion on a named model.</summary>
    IAsyncEnumerable<LlmDelta> CompleteStreamingAsync(
        string? systemPrompt,
        IReadOnlyList<ChatMessage> messages,
        string? model = null,
        int maxOutputTokens = 4096,
        LlmRequestOptions? options = null,
        CancellationToken cancellationToken = default)
        => LlmDelta.FromResponseAsync(
            ct => CompleteAsync(systemPrompt, messages, model, maxOutputTokens, options, ct),
            cancellationToken);
}

/// <summary>
/// A provider that can run client-side tools (the model asks, <c>toolExecutor</c> answers, the
/// loop continues until the model stops asking) and server-side tools such as web search.
/// </summary>
public interface IToolAwareLLMProvider : ILLMProvider
{
    bool SupportsTools { get; }

    bool SupportsServerTools { get; }

    Task<LlmResponse> CompleteWithToolsAsync(
        string systemPrompt,
        IReadOnlyList<ChatMessage> messages,
        IReadOnlyList<ToolDefinition> tools,
        Func<string, System.Text.Json.JsonElement, CancellationToken, Task<string>> toolExecutor,
        string? model = null,
        int maxOutputTokens = 4096,
        LlmRequestOptions? options = null,
        CancellationToken cancellationToken = default);

    IAsyncEnumerable<LlmDelta> CompleteWithToolsStreamingAsync(
        string systemPrompt,
        IReadOnlyList<ChatMessage> messages,
        IReadOnlyList<ToolDefinition> tools,
        Func<string, System.Text.Json.JsonElement, CancellationToken, Task<string>> toolExecutor,
        string? model = null,
        int maxOutputTokens = 4096,
        LlmRequestOptions? options = null,
        CancellationToken cancellationToken = default);

    IAsyncEnumerable<LlmDelta> CompleteWithToolsStreamingAsync(
        LlmPurpose purpose,
        string systemPrompt,
        IReadOnlyList<ChatMessage> messages,
        IReadOnlyList<ToolDefinition> tools,
        Func<string, System.Text.Json.JsonElement, CancellationToken, Task<string>> toolExecutor,
        int? maxOutputTokensOverride = null,
        LlmRequestOptions? options = null,
        CancellationToken cancellationToken = default);

    IAsyncEnumerable<LlmDelta> CompleteWithServerToolsStreamingAsync(
        LlmPurpose purpose,
        string systemPrompt,
        IReadOnlyList<ChatMessage> messages,
        IReadOnlyList<ToolDefinition> tools,
        IReadOnlyList<ServerToolDefinition> serverTools,
        Func<string, System.Text.Json.JsonElement, CancellationToken, Task<string>> toolExecutor,
        IOutboundQueryObserver? queryObserver = null,
        IOutboundQueryScrubber? queryScrubber = null,
        int? maxOutputTokensOverride = null,
        LlmRequestOptions? options = null,
        CancellationToken cancellationToken = default);

    Task<LlmResponse> CompleteWithServerToolsAsync(
        LlmPurpose purpose,
        string systemPrompt,
        IReadOnlyList<ChatMessage> messages,
        IReadOnlyList<ServerToolDefinition> serverTools,
        IOutboundQueryObserver? queryObserver = null,
        int? maxOutputTokensOverride = null,
        LlmRequestOptions? options = null,
        CancellationToken cancellationToken = default);
}
