/*
 * The non-streaming purpose call first asks the inner provider to run the purpose's own model with
 * the caller's options. It then loops over the chain through the model-by-id overload, using
 * options stamped with the purpose. The streaming purpose calls hand StreamWithFallbackAsync an
 * open delegate, where a null model means the purpose's own model and a name means a chain model.
 * Chains are looked up by the purpose's enum name, and a purpose without an entry gets no retries.
 * Tool calls without a purpose and the server-tool streaming call are forwarded with no retry.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using Garneno.Llm.Diagnostics;
using Microsoft.Extensions.Logging;

namespace Garneno.Llm;

/// <summary>
/// Runs a purpose-routed call on the purpose's model and, when that model fails in a way another
/// model may not (rate limit, server error, timeout, transport failure, context overflow, request
/// too large), retries it on each model of the purpose's fallback chain in turn. Failures that no
/// other model fixes (auth, credits, content policy, missing configuration) and cancellation go
/// straight to the caller. A stream moves on only while it has yielded nothing. Model-by-id
/// calls pass straight through.
/// </summary>
public sealed partial class FallbackChainExecutor : IToolAwareLLMProvider
{
    private readonly ILLMProvider _inner;
    /// <summary>
    /// A purpose whose name is missing here gets an empty chain, and its failures go straight to
    /// the caller.
    /// </summary>
    private readonly IReadOnlyDictionary<string, IReadOnlyList<string>> _chains;
    private readonly ILogger<FallbackChainExecutor> _logger;

    /// <param name="chains">Fallback models keyed by <see cref="LlmPurpose"/> name, in the order to try.</param>
    public FallbackChainExecutor(
        ILLMProvider inner,
        IReadOnlyDictionary<string, IReadOnlyList<string>> chains,
        ILogger<FallbackChainExecutor> logger)
    {
        ArgumentNullException.ThrowIfNull(inner);
        ArgumentNullException.ThrowIfNull(chains);
        ArgumentNullException.ThrowIfNull(logger);
        _inner = inner;
        _chains = chains;
        _logger = logger;
    }

    public string ProviderName => _inner.ProviderName;
    public string DefaultModel => _inner.DefaultModel;
    public bool SupportsTools => _inner is IToolAwareLLMProvider tool && tool.SupportsTools;
    public bool SupportsServerTools => _inner is IToolAwareLLMProvider tool && tool.SupportsServerTools;

    public string ResolveModelForPurpose(LlmPurpose purpose) => _inner.ResolveModelForPurpose(purpose);

    public Task<LlmResponse> CompleteAsync(string? systemPrompt, IReadOnlyList<ChatMessage> messages, string? model = null,
        int maxTokens = 4096, LlmRequestOptions? options = null, CancellationToken cancellationToken = default)
        => _inner.CompleteAsync(systemPrompt, messages, model, maxTokens, options, cancellationToken);

    public async Task<LlmResponse> CompleteAsync(LlmPurpose purpose, string? system, IReadOnlyList<ChatMessage> messages,
        int? maxTokens = null, LlmRequestOptions? options = null, CancellationToken ct = default)
    {
        // Chain hops use the model-by-id overload, which takes no purpose, so the purpose travels
        // in the options instead. A Purpose the caller already set is kept. With options null and
        // purpose P, this is Empty with Purpose = P.
        var purposeOptions = (options ?? LlmRequestOptions.Empty) with { Purpose = options?.Purpose ?? purpose };
        try
        {
            // The first attempt uses the purpose overload and the caller's original options, so
            // the inner provider picks the model.
            return await _inner.CompleteAsync(purpose, system, messages, maxTokens, options, ct).ConfigureAwait(false);
        }
        catch (Exception first) when (LlmFailureKinds.IsFailoverWorthy(first) && !ct.IsCancellationRequested && ChainFor(purpose).Count > 0)
        {
            // Reached only for a failover-worthy failure, with no cancellation requested and a
            // non-empty chain. Any other failure escapes unchanged.
            var last = first;
            foreach (var model in ChainFor(purpose))
            {
                LogFallbackHop(_logger, purpose, model, last.GetType().Name);
                try
                {
                    // The model-by-id overload needs an int, so a null limit becomes 4096 here,
                    // while the first attempt left it to the inner provider.
                    return await _inner.CompleteAsync(system, messages, model, maxTokens ?? 4096, purposeOptions, ct)
                        .ConfigureAwait(false);
                }
                catch (Exception next) when (LlmFailureKinds.IsFailoverWorthy(next) && !ct.IsCancellationRequested)
                {
                    // Only failover-worthy failures move the loop on. Any other failure from a
                    // chain model escapes at once and skips the remaining models.
                    last = next;
                }
            }
            // The caller sees the last model's failure, not the first. With chain [a, b], a
            // rate-limited first attempt, a timing out and b failing with a server error, b's
            // exception is thrown.
            throw last;
        }
    }

    public IAsyncEnumerable<LlmDelta> CompleteStreamingAsync(LlmPurpose purpose, string? systemPrompt,
        IReadOnlyList<ChatMessage> messages, int? maxOutputTokensOverride = null, LlmRequestOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        // The first candidate (null) gets the caller's original options through the purpose
        // overload; chain models get purposeOptions.
        var purposeOptions = (options ?? LlmRequestOptions.Empty) with { Purpose = options?.Purpose ?? purpose };
        return StreamWithFallbackAsync(
            purpose,
            model => model is null
                ? _inner.CompleteStreamingAsync(purpose, systemPrompt, messages, maxOutputTokensOverride, options, cancellationToken)
                : _inner.CompleteStreamingAsync(systemPrompt, messages, model, maxOutputTokensOverride ?? 4096, purposeOptions,
                    cancellationToken),
            cancellationToken);
    }

    /// <summary>
    /// Model-by-id streaming is forwarded as is, with no chain.
    /// </summary>
    public IAsyncEnumerable<LlmDelta> CompleteStreamingAsync(string? systemPrompt, IReadOnlyList<ChatMessage> messages,
        string? model = null, int maxOutputTokens = 4096, LlmRequestOptions? options = null,
        CancellationToken cancellationToken = default)
        => _inner.CompleteStreamingAsync(systemPrompt, messages, model, maxOutputTokens, options, cancellationToken);

    public Task<LlmResponse> CompleteWithToolsAsync(string systemPrompt, IReadOnlyList<ChatMessage> messages,
        IReadOnlyList<ToolDefinition> tools, Func<string, JsonElement, CancellationToken, Task<string>> toolExecutor,
        string? model = null, int maxOutputTokens = 4096, LlmRequestOptions? options = null,
        CancellationToken cancellationToken = default)
        => RequireToolAware().CompleteWithToolsAsync(systemPrompt, messages, tools, toolExecutor, model, maxOutputTokens, options,
            cancellationToken);

    public IAsyncEnumerable<LlmDelta> CompleteWithToolsStreamingAsync(string systemPrompt, IReadOnlyList<ChatMessage> messages,
        IReadOnlyList<ToolDefinition> tools, Func<string, JsonElement, CancellationToken, Task<string>> toolExecutor,
        string? model = null, int maxOutputTokens = 4096, LlmRequestOptions? options = null,
        CancellationToken cancellationToken = default)
        => RequireToolAware().CompleteWithToolsStreamingAsync(systemPrompt, messages, tools, toolExecutor, model, maxOutputTokens,
            options, cancellationToken);

    public IAsyncEnumerable<LlmDelta> CompleteWithToolsStreamingAsync(LlmPurpose purpose, string systemPrompt,
        IReadOnlyList<ChatMessage> messages, IReadOnlyList<ToolDefinition> tools,
        Func<string, JsonElement, CancellationToken, Task<string>> toolExecutor, int? maxOutputTokensOverride = null,
        LlmRequestOptions? options = null, CancellationToken cancellationToken = default)
    {
        // Checked before the stream is built, so a provider that is not tool-aware throws at the
        // call rather than on first enumeration.
        var tool = RequireToolAware();
        var purposeOptions = (options ?? LlmRequestOptions.Empty) with { Purpose = options?.Purpose ?? purpose };
        return StreamWithFallbackAsync(
            purpose,
            model => model is null
                ? tool.CompleteWithToolsStreamingAsync(purpose, systemPrompt, messages, tools, toolExecutor,
                    maxOutputTokensOverride, options, cancellationToken)
                : tool.CompleteWithToolsStreamingAsync(systemPrompt, messages, tools, toolExecutor, model,
                    maxOutputTokensOverride ?? 4096, purposeOptions, cancellationToken),
            cancellationToken);
    }

    /// <summary>
    /// Server-tool streaming goes to the inner provider directly and never reaches the chain.
    /// </summary>
    public IAsyncEnumerable<LlmDelta> CompleteWithServerToolsStreamingAsync(LlmPurpose purpose, string systemPrompt,
        IReadOnlyList<ChatMessage> messages, IReadOnlyList<ToolDefinition> tools, IReadOnlyList<ServerToolDefinition> serverTools,
        Func<string, JsonElement, CancellationToken, Task<string>> toolExecutor, IOutboundQueryObserver? queryObserver = null,
        IOutboundQueryScrubber? queryScrubber = null, int? maxOutputTokensOverride = null, LlmRequestOptions? options = null,
        CancellationToken cancellationToken = default)
        => RequireToolAware().CompleteWithServerToolsStreamingAsync(purpose, systemPrompt, messages, tools, serverTools,
            toolExecutor, queryObserver, queryScrubber, maxOutputTokensOverride, options, cancellationToken);

    /// <summary>
    /// Without tool support this becomes the purpose CompleteAsync above, which does walk the
    /// fallback chain.
    /// </summary>
    public Task<LlmResponse> CompleteWithServerToolsAsync(LlmPurpose purpose, string systemPrompt,
        IReadOnlyList<ChatMessage> messages, IReadOnlyList<ServerToolDefinition> serverTools,
        IOutboundQueryObserver? queryObserver = null, int? maxOutputTokensOverride = null, LlmRequestOptions? options = null,
        CancellationToken cancellationToken = default)
        => _inner is IToolAwareLLMProvider tool
            ? tool.CompleteWithServerToolsAsync(purpose, systemPrompt, messages, serverTools, queryObserver,
                maxOutputTokensOverride, options, cancellationToken)
            : CompleteAsync(purpose, systemPrompt, messages, maxOutputTokensOverride, options, cancellationToken);

    private IReadOnlyList<string> ChainFor(LlmPurpose purpose) =>
        _chains.TryGetValue(purpose.ToString(), out var chain) ? chain : [];

    private IToolAwareLLMProvider RequireToolAware() =>
        _inner as IToolAwareLLMProvider
        ?? throw new InvalidOperationException("Inner provider does not implement IToolAwareLLMProvider.");

    /// <summary>
    /// Streams from the purpose's model (<c>open(null)</c>), then from each chain model in turn,
    /// moving on only when a failover-worthy failure comes before the first delta.
    /// </summary>
    private async IAsyncEnumerable<LlmDelta> StreamWithFallbackAsync(
        LlmPurpose purpose,
        Func<string?, IAsyncEnumerable<LlmDelta>> open,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // The purpose's own model comes first as null, then the chain in order; chain ["m1", "m2"]
        // gives [null, "m1", "m2"].
        var candidates = new List<string?> { null };
        candidates.AddRange(ChainFor(purpose));
        for (var i = 0; i < candidates.Count; i++)
        {
            if (i > 0)
            {
                // Only index 0 holds null, so the model name here is always set.
                LogFallbackHop(_logger, purpose, candidates[i]!, "stream failure");
            }
            // await using disposes each candidate's enumerator when the loop body leaves,
            // including after break, before the next candidate is opened.
            await using var enumerator = open(candidates[i]).GetAsyncEnumerator(cancellationToken);
            var yielded = false;
            while (true)
            {
                bool hasNext;
                try
                {
                    // C# forbids yield return inside a try block that has a catch clause, so only
                    // MoveNextAsync sits in the try and its result is carried out in hasNext.
                    hasNext = await enumerator.MoveNextAsync().ConfigureAwait(false);
                }
                catch (Exception ex) when (!yielded && i < candidates.Count - 1 && LlmFailureKinds.IsFailoverWorthy(ex)
                                           && !cancellationToken.IsCancellationRequested)
                {
                    // Leaves the inner loop so the for loop opens the next candidate. The filter
                    // needs no delta yet, a later candidate, a failover-worthy error and no
                    // cancellation. The last candidate's error, and any error after output began,
                    // reaches the consumer.
                    break;
                }
                if (!hasNext)
                {
                    // A normal end ends the whole stream; no later candidate is opened.
                    yield break;
                }
                // From here on, a failure of this candidate is not retried on another model.
                yielded = true;
                yield return enumerator.Current;
            }
        }
    }

    /// <summary>
    /// Source-generated warning with event id 1. The failure text is the exception type name for
    /// non-streaming hops and the fixed text "stream failure" for stream hops.
    /// </summary>
    [LoggerMessage(EventId = 1, Level = LogLevel.Warning,
        Message = "LLM fallback: purpose {Purpose} moves to model {Model} after {Failure}")]
    private static partial void LogFallbackHop(ILogger logger, LlmPurpose purpose, string model, string failure);
}
