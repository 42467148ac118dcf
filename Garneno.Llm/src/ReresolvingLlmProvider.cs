using System.Text.Json;

namespace Garneno.Llm;

/// <summary>
/// A provider that (re)builds its underlying chain from a factory, keyed on a
/// <see cref="ILlmConfigurationEpoch"/>, so that a config save / 401 recovery (which
/// epoch-invalidates and calls <see cref="InvalidateAndRebuildAsync"/>) yields a freshly built
/// chain instead of the previous one.
///
/// Until an epoch-advancing invalidation arrives, it returns a single memoized instance so the
/// common quiet path is unchanged (one client, one connection pool) and no per-call construction.
/// </summary>
public sealed class ReresolvingLlmProvider : IToolAwareLLMProvider, ILlmProviderRefresher
{
    private readonly Func<ILLMProvider> _chainFactory;
    private readonly ILlmConfigurationEpoch _epoch;

    private readonly Lock _sync = new();
    private ILLMProvider? _current;
    /// <summary>
    /// -1 marks that no chain has been installed yet. This field is only read and written while
    /// holding _sync.
    /// </summary>
    private int _installedEpoch = -1;

    public ReresolvingLlmProvider(Func<ILLMProvider> chainFactory, ILlmConfigurationEpoch epoch)
    {
        ArgumentNullException.ThrowIfNull(chainFactory);
        ArgumentNullException.ThrowIfNull(epoch);
        _chainFactory = chainFactory;
        _epoch = epoch;
    }

    /// <summary>
    /// Hot-path chain accessor. Reads the (atomically published) current instance via Volatile
    /// WITHOUT taking the lock, so the per-request delegations are lock-free and
    /// allocation-free. The lock is held only on the rare boot bootstrap and on the epoch swap.
    /// </summary>
    private ILLMProvider Current => Volatile.Read(ref _current) ?? BuildBootChain();

    /// <summary>
    /// Goes through Current, so reading it may build the boot chain.
    /// </summary>
    internal ILLMProvider ChainForTesting => Current;

    public string ProviderName => Current.ProviderName;
    public string DefaultModel => Current.DefaultModel;

    public string ResolveModelForPurpose(LlmPurpose purpose) => Current.ResolveModelForPurpose(purpose);

    /// <summary>
    /// This is evaluated against whichever chain is current at the time of the call, so the answer
    /// can change after a rebuild.
    /// </summary>
    public bool SupportsTools => Current is IToolAwareLLMProvider tool && tool.SupportsTools;

    public async Task InvalidateAndRebuildAsync(CancellationToken cancellationToken = default)
    {
        _epoch.Invalidate();
        // The target is captured right after invalidating and before building. Two overlapping
        // rebuilds therefore carry distinct targets, and the swap below can tell which is newer.
        var target = _epoch.Epoch;

        // Build on a background thread so a slow factory does not block the calling (UI) thread.
        var fresh = await Task.Run(_chainFactory, cancellationToken).ConfigureAwait(false);

        using (_sync.EnterScope())
        {
            // Forward-only swap: only install if this invalidation is not already superseded by a
            // later one (a newer caller may have built + installed an even newer epoch's client).
            if (target > _installedEpoch)
            {
                _installedEpoch = target;
                // The exchange publishes the new chain to lock-free readers of Current. Requests
                // already running keep the chain they obtained.
                Interlocked.Exchange(ref _current, fresh);
            }
            // Otherwise a newer-epoch chain is already installed; this fresh chain is simply
            // discarded (not disposed).
        }
    }

    // ----- ILLMProvider (delegate to the current chain) -----

    public Task<LlmResponse> CompleteAsync(string systemPrompt, IReadOnlyList<ChatMessage> messages,
        string? model = null, int maxOutputTokens = 4096, LlmRequestOptions? options = null,
        CancellationToken cancellationToken = default)
        => Current.CompleteAsync(systemPrompt, messages, model, maxOutputTokens, options, cancellationToken);

    public Task<LlmResponse> CompleteAsync(LlmPurpose purpose, string systemPrompt, IReadOnlyList<ChatMessage> messages,
        int? maxOutputTokensOverride = null, LlmRequestOptions? options = null, CancellationToken cancellationToken = default)
        => Current.CompleteAsync(purpose, systemPrompt, messages, maxOutputTokensOverride, options, cancellationToken);

    public IAsyncEnumerable<LlmDelta> CompleteStreamingAsync(LlmPurpose purpose, string systemPrompt, IReadOnlyList<ChatMessage> messages,
        int? maxOutputTokensOverride = null, LlmRequestOptions? options = null, CancellationToken cancellationToken = default)
        => Current.CompleteStreamingAsync(purpose, systemPrompt, messages, maxOutputTokensOverride, options, cancellationToken);

    public IAsyncEnumerable<LlmDelta> CompleteStreamingAsync(string systemPrompt, IReadOnlyList<ChatMessage> messages,
        string? model = null, int maxOutputTokens = 4096, LlmRequestOptions? options = null,
        CancellationToken cancellationToken = default)
        => Current.CompleteStreamingAsync(systemPrompt, messages, model, maxOutputTokens, options, cancellationToken);

    public Task<LlmResponse> CompleteWithToolsAsync(string systemPrompt, IReadOnlyList<ChatMessage> messages,
        IReadOnlyList<ToolDefinition> tools, Func<string, JsonElement, CancellationToken, Task<string>> toolExecutor,
        string? model = null, int maxOutputTokens = 4096, LlmRequestOptions? options = null,
        CancellationToken cancellationToken = default)
        => RequireToolAwareChain().CompleteWithToolsAsync(systemPrompt, messages, tools, toolExecutor, model,
            maxOutputTokens, options, cancellationToken);

    public IAsyncEnumerable<LlmDelta> CompleteWithToolsStreamingAsync(string systemPrompt, IReadOnlyList<ChatMessage> messages,
        IReadOnlyList<ToolDefinition> tools, Func<string, JsonElement, CancellationToken, Task<string>> toolExecutor,
        string? model = null, int maxOutputTokens = 4096, LlmRequestOptions? options = null,
        CancellationToken cancellationToken = default)
        => RequireToolAwareChain().CompleteWithToolsStreamingAsync(systemPrompt, messages, tools, toolExecutor, model,
            maxOutputTokens, options, cancellationToken);

    public IAsyncEnumerable<LlmDelta> CompleteWithToolsStreamingAsync(LlmPurpose purpose, string systemPrompt,
        IReadOnlyList<ChatMessage> messages, IReadOnlyList<ToolDefinition> tools,
        Func<string, JsonElement, CancellationToken, Task<string>> toolExecutor,
        int? maxOutputTokensOverride = null, LlmRequestOptions? options = null, CancellationToken cancellationToken = default)
        => RequireToolAwareChain().CompleteWithToolsStreamingAsync(purpose, systemPrompt, messages, tools, toolExecutor,
            maxOutputTokensOverride, options, cancellationToken);

    /// <summary>
    /// As with SupportsTools, this reflects only the chain installed at the moment it is read.
    /// </summary>
    public bool SupportsServerTools => Current is IToolAwareLLMProvider tool && tool.SupportsServerTools;

    public IAsyncEnumerable<LlmDelta> CompleteWithServerToolsStreamingAsync(
        LlmPurpose purpose,
        string systemPrompt,
        IReadOnlyList<ChatMessage> messages,
        IReadOnlyList<ToolDefinition> tools,
        IReadOnlyList<ServerToolDefinition> serverTools,
        Func<string, JsonElement, CancellationToken, Task<string>> toolExecutor,
        IOutboundQueryObserver? queryObserver = null,
        IOutboundQueryScrubber? queryScrubber = null,
        int? maxOutputTokensOverride = null,
        LlmRequestOptions? options = null,
        CancellationToken cancellationToken = default)
        => RequireToolAwareChain().CompleteWithServerToolsStreamingAsync(purpose, systemPrompt, messages, tools,
            serverTools, toolExecutor, queryObserver, queryScrubber, maxOutputTokensOverride, options, cancellationToken);

    public Task<LlmResponse> CompleteWithServerToolsAsync(
        LlmPurpose purpose,
        string systemPrompt,
        IReadOnlyList<ChatMessage> messages,
        IReadOnlyList<ServerToolDefinition> serverTools,
        IOutboundQueryObserver? queryObserver = null,
        int? maxOutputTokensOverride = null,
        LlmRequestOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        // Current is read once so the type check and the call go to the same chain, even if a swap
        // happens in between.
        var chain = Current;
        return chain is IToolAwareLLMProvider tool
            ? tool.CompleteWithServerToolsAsync(purpose, systemPrompt, messages, serverTools, queryObserver,
                maxOutputTokensOverride, options, cancellationToken)
            : chain.CompleteAsync(purpose, systemPrompt, messages, maxOutputTokensOverride, options, cancellationToken);
    }

    private IToolAwareLLMProvider RequireToolAwareChain()
    {
        // Unlike CompleteWithServerToolsAsync, the tool-calling paths have no plain fallback. They
        // fail with InvalidOperationException when the current chain is not tool-aware.
        if (Current is not IToolAwareLLMProvider tool)
        {
            throw new InvalidOperationException(
                "Current LLM chain does not implement IToolAwareLLMProvider. Wire a tool-aware chain (e.g. LlmReachabilityProbe over BoundedLlmProvider) into ReresolvingLlmProvider.");
        }
        return tool;
    }

    /// <summary>
    /// Creates the boot chain if no invalidation has built one yet. Double-checked under the
    /// lock: once the first caller has created the chain, a later call sees it and does not
    /// rebuild.
    /// </summary>
    private ILLMProvider BuildBootChain()
    {
        using (_sync.EnterScope())
        {
            // This re-check under the lock makes concurrent first callers share one boot chain
            // instead of each running the factory.
            var current = Volatile.Read(ref _current);
            if (current is not null)
            {
                return current;
            }

            // The epoch is read before the factory runs. If an invalidation lands while the boot
            // chain is being built, its target epoch is higher than this one, so its later install
            // still wins.
            var epoch = _epoch.Epoch;
            current = _chainFactory();
            _installedEpoch = epoch;
            Interlocked.Exchange(ref _current, current);
            return current;
        }
    }
}
