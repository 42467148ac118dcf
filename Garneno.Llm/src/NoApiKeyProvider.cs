using System.Text.Json;

namespace Garneno.Llm;

/// <summary>
/// A transport that refuses every request with <see cref="LlmNotConfiguredException"/> and never
/// opens a connection: what the chain resolves to when the provider cannot serve a request.
/// </summary>
public abstract class RefusingLlmProvider : IToolAwareLLMProvider
{
    private readonly string _message;

    protected RefusingLlmProvider(string providerName, string message)
    {
        ProviderName = providerName;
        _message = message;
    }

    public string ProviderName { get; }
    public string DefaultModel => string.Empty;
    public bool SupportsTools => false;
    public bool SupportsServerTools => false;

    public string ResolveModelForPurpose(LlmPurpose purpose) => string.Empty;

    public Task<LlmResponse> CompleteAsync(string? systemPrompt, IReadOnlyList<ChatMessage> messages, string? model = null,
        int maxTokens = 4096, LlmRequestOptions? options = null, CancellationToken cancellationToken = default)
        => Task.FromException<LlmResponse>(Refusal());

    public Task<LlmResponse> CompleteAsync(LlmPurpose purpose, string? system, IReadOnlyList<ChatMessage> messages,
        int? maxTokens = null, LlmRequestOptions? options = null, CancellationToken ct = default)
        => Task.FromException<LlmResponse>(Refusal());

    public IAsyncEnumerable<LlmDelta> CompleteStreamingAsync(LlmPurpose purpose, string? systemPrompt,
        IReadOnlyList<ChatMessage> messages, int? maxOutputTokensOverride = null, LlmRequestOptions? options = null,
        CancellationToken cancellationToken = default) => RefuseStream();

    public IAsyncEnumerable<LlmDelta> CompleteStreamingAsync(string? systemPrompt, IReadOnlyList<ChatMessage> messages,
        string? model = null, int maxOutputTokens = 4096, LlmRequestOptions? options = null,
        CancellationToken cancellationToken = default) => RefuseStream();

    public Task<LlmResponse> CompleteWithToolsAsync(string systemPrompt, IReadOnlyList<ChatMessage> messages,
        IReadOnlyList<ToolDefinition> tools, Func<string, JsonElement, CancellationToken, Task<string>> toolExecutor,
        string? model = null, int maxOutputTokens = 4096, LlmRequestOptions? options = null,
        CancellationToken cancellationToken = default) => Task.FromException<LlmResponse>(Refusal());

    public IAsyncEnumerable<LlmDelta> CompleteWithToolsStreamingAsync(string systemPrompt, IReadOnlyList<ChatMessage> messages,
        IReadOnlyList<ToolDefinition> tools, Func<string, JsonElement, CancellationToken, Task<string>> toolExecutor,
        string? model = null, int maxOutputTokens = 4096, LlmRequestOptions? options = null,
        CancellationToken cancellationToken = default) => RefuseStream();

    public IAsyncEnumerable<LlmDelta> CompleteWithToolsStreamingAsync(LlmPurpose purpose, string systemPrompt,
        IReadOnlyList<ChatMessage> messages, IReadOnlyList<ToolDefinition> tools,
        Func<string, JsonElement, CancellationToken, Task<string>> toolExecutor, int? maxOutputTokensOverride = null,
        LlmRequestOptions? options = null, CancellationToken cancellationToken = default) => RefuseStream();

    public IAsyncEnumerable<LlmDelta> CompleteWithServerToolsStreamingAsync(LlmPurpose purpose, string systemPrompt,
        IReadOnlyList<ChatMessage> messages, IReadOnlyList<ToolDefinition> tools, IReadOnlyList<ServerToolDefinition> serverTools,
        Func<string, JsonElement, CancellationToken, Task<string>> toolExecutor, IOutboundQueryObserver? queryObserver = null,
        IOutboundQueryScrubber? queryScrubber = null, int? maxOutputTokensOverride = null, LlmRequestOptions? options = null,
        CancellationToken cancellationToken = default) => RefuseStream();

    public Task<LlmResponse> CompleteWithServerToolsAsync(LlmPurpose purpose, string systemPrompt,
        IReadOnlyList<ChatMessage> messages, IReadOnlyList<ServerToolDefinition> serverTools,
        IOutboundQueryObserver? queryObserver = null, int? maxOutputTokensOverride = null, LlmRequestOptions? options = null,
        CancellationToken cancellationToken = default) => Task.FromException<LlmResponse>(Refusal());

    private LlmNotConfiguredException Refusal() => new(_message);

#pragma warning disable CS0162 // the iterator only throws
    private async IAsyncEnumerable<LlmDelta> RefuseStream()
    {
        await Task.CompletedTask.ConfigureAwait(false);
        throw Refusal();
        yield break;
    }
#pragma warning restore CS0162
}

/// <summary>What a keyed provider with no API key resolves to.</summary>
public sealed class NoApiKeyProvider() : RefusingLlmProvider(
    "no-api-key",
    "No API key is set for the selected AI provider. Add one in Settings → AI.");

/// <summary>What an endpoint-configured provider with unusable settings resolves to; the message
/// says what to fix (see <see cref="LlmProviderFactory.DescribeUnusableEndpoint"/>).</summary>
public sealed class UnusableEndpointProvider(string reason) : RefusingLlmProvider("unusable-endpoint", reason);
