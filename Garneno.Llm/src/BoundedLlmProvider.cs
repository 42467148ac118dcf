/*
 * Each call method passes its inner call as a delegate to InSlotAsync or InSlotStreamAsync, which
 * wait on the gate, run the delegate and call Release in a finally block. Members that only read
 * properties or resolve a model go straight to the inner provider without waiting. The tool
 * methods first check that the inner provider is tool-aware. The non-streaming server-tool call
 * falls back to a plain purpose call when it is not.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace Garneno.Llm;

/// <summary>
/// Holds one slot of the app-wide <see cref="LlmConcurrencyGate"/> for the whole of each call — a
/// streamed call keeps its slot until the stream ends — so at most the configured number of LLM
/// calls run at once and the rest queue.
/// </summary>
public sealed class BoundedLlmProvider : IToolAwareLLMProvider
{
    /// <summary>
    /// Every call ends up here. Tool support is found by a type check against IToolAwareLLMProvider
    /// at each call, not once at construction.
    /// </summary>
    private readonly ILLMProvider _inner;
    private readonly LlmConcurrencyGate _gate;

    public BoundedLlmProvider(ILLMProvider inner, LlmConcurrencyGate gate)
    {
        ArgumentNullException.ThrowIfNull(inner);
        ArgumentNullException.ThrowIfNull(gate);
        _inner = inner;
        _gate = gate;
    }

    public string ProviderName => _inner.ProviderName;
    public string DefaultModel => _inner.DefaultModel;
    /// <summary>
    /// Reports false for an inner provider that is not tool-aware, where the tool methods below
    /// throw instead.
    /// </summary>
    public bool SupportsTools => _inner is IToolAwareLLMProvider tool && tool.SupportsTools;
    public bool SupportsServerTools => _inner is IToolAwareLLMProvider tool && tool.SupportsServerTools;

    public string ResolveModelForPurpose(LlmPurpose purpose) => _inner.ResolveModelForPurpose(purpose);

    /// <summary>
    /// The lambda defers the inner call until a slot is held; passing the inner task directly would
    /// start the request before the wait.
    /// </summary>
    public Task<LlmResponse> CompleteAsync(string? systemPrompt, IReadOnlyList<ChatMessage> messages, string? model = null,
        int maxTokens = 4096, LlmRequestOptions? options = null, CancellationToken cancellationToken = default)
        => InSlotAsync(() => _inner.CompleteAsync(systemPrompt, messages, model, maxTokens, options, cancellationToken), cancellationToken);

    public Task<LlmResponse> CompleteAsync(LlmPurpose purpose, string? system, IReadOnlyList<ChatMessage> messages,
        int? maxTokens = null, LlmRequestOptions? options = null, CancellationToken ct = default)
        => InSlotAsync(() => _inner.CompleteAsync(purpose, system, messages, maxTokens, options, ct), ct);

    public IAsyncEnumerable<LlmDelta> CompleteStreamingAsync(LlmPurpose purpose, string? systemPrompt,
        IReadOnlyList<ChatMessage> messages, int? maxOutputTokensOverride = null, LlmRequestOptions? options = null,
        CancellationToken cancellationToken = default)
        => InSlotStreamAsync(() => _inner.CompleteStreamingAsync(purpose, systemPrompt, messages, maxOutputTokensOverride, options,
            cancellationToken), cancellationToken);

    public IAsyncEnumerable<LlmDelta> CompleteStreamingAsync(string? systemPrompt, IReadOnlyList<ChatMessage> messages,
        string? model = null, int maxOutputTokens = 4096, LlmRequestOptions? options = null,
        CancellationToken cancellationToken = default)
        => InSlotStreamAsync(() => _inner.CompleteStreamingAsync(systemPrompt, messages, model, maxOutputTokens, options,
            cancellationToken), cancellationToken);

    public Task<LlmResponse> CompleteWithToolsAsync(string systemPrompt, IReadOnlyList<ChatMessage> messages,
        IReadOnlyList<ToolDefinition> tools, Func<string, JsonElement, CancellationToken, Task<string>> toolExecutor,
        string? model = null, int maxOutputTokens = 4096, LlmRequestOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        // Runs before any slot is taken, so a provider that is not tool-aware throws
        // InvalidOperationException at once, without touching the gate.
        var tool = RequireToolAware();
        return InSlotAsync(() => tool.CompleteWithToolsAsync(systemPrompt, messages, tools, toolExecutor, model, maxOutputTokens,
            options, cancellationToken), cancellationToken);
    }

    public IAsyncEnumerable<LlmDelta> CompleteWithToolsStreamingAsync(string systemPrompt, IReadOnlyList<ChatMessage> messages,
        IReadOnlyList<ToolDefinition> tools, Func<string, JsonElement, CancellationToken, Task<string>> toolExecutor,
        string? model = null, int maxOutputTokens = 4096, LlmRequestOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        // This method is not itself an iterator, so the missing-tool-support exception is thrown
        // when it is called, not when the stream is first enumerated.
        var tool = RequireToolAware();
        return InSlotStreamAsync(() => tool.CompleteWithToolsStreamingAsync(systemPrompt, messages, tools, toolExecutor, model,
            maxOutputTokens, options, cancellationToken), cancellationToken);
    }

    public IAsyncEnumerable<LlmDelta> CompleteWithToolsStreamingAsync(LlmPurpose purpose, string systemPrompt,
        IReadOnlyList<ChatMessage> messages, IReadOnlyList<ToolDefinition> tools,
        Func<string, JsonElement, CancellationToken, Task<string>> toolExecutor, int? maxOutputTokensOverride = null,
        LlmRequestOptions? options = null, CancellationToken cancellationToken = default)
    {
        var tool = RequireToolAware();
        return InSlotStreamAsync(() => tool.CompleteWithToolsStreamingAsync(purpose, systemPrompt, messages, tools, toolExecutor,
            maxOutputTokensOverride, options, cancellationToken), cancellationToken);
    }

    public IAsyncEnumerable<LlmDelta> CompleteWithServerToolsStreamingAsync(LlmPurpose purpose, string systemPrompt,
        IReadOnlyList<ChatMessage> messages, IReadOnlyList<ToolDefinition> tools, IReadOnlyList<ServerToolDefinition> serverTools,
        Func<string, JsonElement, CancellationToken, Task<string>> toolExecutor, IOutboundQueryObserver? queryObserver = null,
        IOutboundQueryScrubber? queryScrubber = null, int? maxOutputTokensOverride = null, LlmRequestOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        var tool = RequireToolAware();
        return InSlotStreamAsync(() => tool.CompleteWithServerToolsStreamingAsync(purpose, systemPrompt, messages, tools,
            serverTools, toolExecutor, queryObserver, queryScrubber, maxOutputTokensOverride, options, cancellationToken),
            cancellationToken);
    }

    /// <summary>
    /// Without tool support, server tools are dropped and the call goes to this class's own purpose
    /// CompleteAsync. That method takes the slot itself, which is why this branch is not wrapped in
    /// InSlotAsync as well.
    /// </summary>
    public Task<LlmResponse> CompleteWithServerToolsAsync(LlmPurpose purpose, string systemPrompt,
        IReadOnlyList<ChatMessage> messages, IReadOnlyList<ServerToolDefinition> serverTools,
        IOutboundQueryObserver? queryObserver = null, int? maxOutputTokensOverride = null, LlmRequestOptions? options = null,
        CancellationToken cancellationToken = default)
        => _inner is IToolAwareLLMProvider tool
            ? InSlotAsync(() => tool.CompleteWithServerToolsAsync(purpose, systemPrompt, messages, serverTools, queryObserver,
                maxOutputTokensOverride, options, cancellationToken), cancellationToken)
            : CompleteAsync(purpose, systemPrompt, messages, maxOutputTokensOverride, options, cancellationToken);

    private IToolAwareLLMProvider RequireToolAware() =>
        _inner as IToolAwareLLMProvider
        ?? throw new InvalidOperationException("Inner provider does not implement IToolAwareLLMProvider.");

    private async Task<LlmResponse> InSlotAsync(Func<Task<LlmResponse>> call, CancellationToken cancellationToken)
    {
        // If the wait is cancelled, the exception comes before the try, so Release is not reached
        // for a wait that never completed.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Awaiting inside the try keeps the slot until the inner task finishes, whether it
            // succeeds, faults or is cancelled.
            return await call().ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// As an async iterator, nothing here runs until the consumer's first MoveNextAsync, so the
    /// slot is requested when enumeration starts, not when a streaming method returns.
    /// EnumeratorCancellation joins a token given to WithCancellation with this parameter.
    /// </summary>
    private async IAsyncEnumerable<LlmDelta> InSlotStreamAsync(
        Func<IAsyncEnumerable<LlmDelta>> stream,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // The inner stream is opened only after the slot is held, and the token is applied
            // both in the captured call and here.
            await foreach (var delta in stream().WithCancellation(cancellationToken).ConfigureAwait(false))
            {
                yield return delta;
            }
        }
        finally
        {
            // Runs when the stream ends, throws, or the consumer disposes the enumerator early,
            // for example by breaking out of await foreach. An enumerator that is neither finished
            // nor disposed keeps its slot.
            _gate.Release();
        }
    }
}
