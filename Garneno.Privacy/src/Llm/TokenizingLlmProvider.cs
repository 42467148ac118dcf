/*
 * Wraps another provider so that model traffic is tokenized on the way out and restored on the way
 * back. Every public completion method first calls Begin, which reads the policy and builds a
 * fresh TokenMap plus, when claimed values were supplied, a known-value scanner and an echo
 * tracker, all held by one Request object for that call. Non-streaming methods await the inner
 * call and restore the returned LlmResponse; streaming methods wrap the inner stream in
 * Request.Restore, so the map stays alive for as long as the stream is enumerated. Tool-specific
 * methods demand a tool-aware inner provider, except CompleteWithServerToolsAsync, which falls
 * back to a plain completion.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using Garneno.Llm;
using Microsoft.Extensions.Logging;

namespace Garneno.Privacy.Llm;

/// <summary>
/// Content-level privacy in front of every model call: the system prompt, every message and
/// every tool result are tokenized on the way out under the current policy, and the reply, its
/// streamed deltas, thinking and tool-call inputs are detokenized on the way back, so the model
/// only ever sees stand-ins and the caller only ever sees the real values. One
/// <see cref="TokenMap"/> serves one call, seeded with the values the user handed the assistant
/// earlier (<see cref="ContextClaimedValues"/>), so those keep their stand-ins across calls.
/// </summary>
public sealed partial class TokenizingLlmProvider : IToolAwareLLMProvider
{
    private readonly ILLMProvider _inner;
    private readonly ITokenizationService _tokenization;
    private readonly ITokenizationPolicyProvider _policyProvider;
    private readonly ILogger<TokenizingLlmProvider> _logger;
    /// <summary>
    /// Optional; when null, each call's map starts empty and there is no known-value scanning and
    /// no echo tracking.
    /// </summary>
    private readonly ContextClaimedValues? _claimed;

    public TokenizingLlmProvider(
        ILLMProvider inner,
        ITokenizationService tokenization,
        ITokenizationPolicyProvider policyProvider,
        ILogger<TokenizingLlmProvider> logger,
        ContextClaimedValues? claimed = null)
    {
        ArgumentNullException.ThrowIfNull(inner);
        ArgumentNullException.ThrowIfNull(tokenization);
        ArgumentNullException.ThrowIfNull(policyProvider);
        ArgumentNullException.ThrowIfNull(logger);
        _inner = inner;
        _tokenization = tokenization;
        _policyProvider = policyProvider;
        _logger = logger;
        _claimed = claimed;
    }

    /// <summary>
    /// Identity and model resolution are delegated unchanged; only content passes through
    /// tokenization.
    /// </summary>
    public string ProviderName => _inner.ProviderName;

    public string DefaultModel => _inner.DefaultModel;

    public string ResolveModelForPurpose(LlmPurpose purpose) => _inner.ResolveModelForPurpose(purpose);

    /// <summary>
    /// Reports false rather than throwing when the inner provider is not tool-aware; the tool
    /// methods below throw through RequireToolAware instead.
    /// </summary>
    public bool SupportsTools => _inner is IToolAwareLLMProvider tool && tool.SupportsTools;

    public bool SupportsServerTools => _inner is IToolAwareLLMProvider tool && tool.SupportsServerTools;

    public async Task<LlmResponse> CompleteAsync(string? systemPrompt, IReadOnlyList<ChatMessage> messages, string? model = null,
        int maxTokens = 4096, LlmRequestOptions? options = null, CancellationToken cancellationToken = default)
    {
        var request = Begin(cancellationToken);
        // Arguments evaluate left to right, so the system prompt is tokenized before the messages
        // and both write into the same map.
        var response = await _inner.CompleteAsync(request.Out(systemPrompt), request.Out(messages), model, maxTokens, options, cancellationToken)
            .ConfigureAwait(false);
        return request.Restore(response);
    }

    public async Task<LlmResponse> CompleteAsync(LlmPurpose purpose, string? system, IReadOnlyList<ChatMessage> messages,
        int? maxTokens = null, LlmRequestOptions? options = null, CancellationToken ct = default)
    {
        var request = Begin(ct);
        var response = await _inner.CompleteAsync(purpose, request.Out(system), request.Out(messages), maxTokens, options, ct)
            .ConfigureAwait(false);
        return request.Restore(response);
    }

    public IAsyncEnumerable<LlmDelta> CompleteStreamingAsync(LlmPurpose purpose, string? systemPrompt, IReadOnlyList<ChatMessage> messages,
        int? maxOutputTokensOverride = null, LlmRequestOptions? options = null, CancellationToken cancellationToken = default)
    {
        // Begin, Out and the inner call all run as soon as this method is called, not when the
        // stream is enumerated; only the restoring side is deferred.
        var request = Begin(cancellationToken);
        return request.Restore(_inner.CompleteStreamingAsync(purpose, request.Out(systemPrompt), request.Out(messages),
            maxOutputTokensOverride, options, cancellationToken), cancellationToken);
    }

    public IAsyncEnumerable<LlmDelta> CompleteStreamingAsync(string? systemPrompt, IReadOnlyList<ChatMessage> messages, string? model = null,
        int maxOutputTokens = 4096, LlmRequestOptions? options = null, CancellationToken cancellationToken = default)
    {
        var request = Begin(cancellationToken);
        return request.Restore(_inner.CompleteStreamingAsync(request.Out(systemPrompt), request.Out(messages), model,
            maxOutputTokens, options, cancellationToken), cancellationToken);
    }

    public async Task<LlmResponse> CompleteWithToolsAsync(string systemPrompt, IReadOnlyList<ChatMessage> messages,
        IReadOnlyList<ToolDefinition> tools, Func<string, JsonElement, CancellationToken, Task<string>> toolExecutor,
        string? model = null, int maxOutputTokens = 4096, LlmRequestOptions? options = null, CancellationToken cancellationToken = default)
    {
        var request = Begin(cancellationToken);
        // The ! only silences nullability: Out returns null only for null input. Wrap gives the
        // inner provider an executor that restores tool inputs before the real tool runs and
        // tokenizes its result into this call's map.
        var response = await RequireToolAware().CompleteWithToolsAsync(request.Out(systemPrompt)!, request.Out(messages), tools,
            request.Wrap(toolExecutor), model, maxOutputTokens, options, cancellationToken).ConfigureAwait(false);
        return request.Restore(response);
    }

    public IAsyncEnumerable<LlmDelta> CompleteWithToolsStreamingAsync(string systemPrompt, IReadOnlyList<ChatMessage> messages,
        IReadOnlyList<ToolDefinition> tools, Func<string, JsonElement, CancellationToken, Task<string>> toolExecutor,
        string? model = null, int maxOutputTokens = 4096, LlmRequestOptions? options = null, CancellationToken cancellationToken = default)
    {
        var request = Begin(cancellationToken);
        return request.Restore(RequireToolAware().CompleteWithToolsStreamingAsync(request.Out(systemPrompt)!, request.Out(messages),
            tools, request.Wrap(toolExecutor), model, maxOutputTokens, options, cancellationToken), cancellationToken);
    }

    public IAsyncEnumerable<LlmDelta> CompleteWithToolsStreamingAsync(LlmPurpose purpose, string systemPrompt,
        IReadOnlyList<ChatMessage> messages, IReadOnlyList<ToolDefinition> tools,
        Func<string, JsonElement, CancellationToken, Task<string>> toolExecutor, int? maxOutputTokensOverride = null,
        LlmRequestOptions? options = null, CancellationToken cancellationToken = default)
    {
        var request = Begin(cancellationToken);
        return request.Restore(RequireToolAware().CompleteWithToolsStreamingAsync(purpose, request.Out(systemPrompt)!,
            request.Out(messages), tools, request.Wrap(toolExecutor), maxOutputTokensOverride, options, cancellationToken), cancellationToken);
    }

    public IAsyncEnumerable<LlmDelta> CompleteWithServerToolsStreamingAsync(LlmPurpose purpose, string systemPrompt,
        IReadOnlyList<ChatMessage> messages, IReadOnlyList<ToolDefinition> tools, IReadOnlyList<ServerToolDefinition> serverTools,
        Func<string, JsonElement, CancellationToken, Task<string>> toolExecutor, IOutboundQueryObserver? queryObserver = null,
        IOutboundQueryScrubber? queryScrubber = null, int? maxOutputTokensOverride = null, LlmRequestOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        var request = Begin(cancellationToken);
        // The query observer and scrubber are passed to the inner provider untouched.
        return request.Restore(RequireToolAware().CompleteWithServerToolsStreamingAsync(purpose, request.Out(systemPrompt)!,
            request.Out(messages), tools, serverTools, request.Wrap(toolExecutor), queryObserver, queryScrubber,
            maxOutputTokensOverride, options, cancellationToken), cancellationToken);
    }

    public async Task<LlmResponse> CompleteWithServerToolsAsync(LlmPurpose purpose, string systemPrompt, IReadOnlyList<ChatMessage> messages,
        IReadOnlyList<ServerToolDefinition> serverTools, IOutboundQueryObserver? queryObserver = null, int? maxOutputTokensOverride = null,
        LlmRequestOptions? options = null, CancellationToken cancellationToken = default)
    {
        // Begin runs before the branch, so both paths tokenize into one map; the fallback path
        // does not use serverTools or queryObserver.
        var request = Begin(cancellationToken);
        // Without a tool layer underneath, the call falls back to a plain completion.
        var response = _inner is IToolAwareLLMProvider tool
            ? await tool.CompleteWithServerToolsAsync(purpose, request.Out(systemPrompt)!, request.Out(messages), serverTools,
                queryObserver, maxOutputTokensOverride, options, cancellationToken).ConfigureAwait(false)
            : await _inner.CompleteAsync(purpose, request.Out(systemPrompt), request.Out(messages), maxOutputTokensOverride,
                options, cancellationToken).ConfigureAwait(false);
        return request.Restore(response);
    }

    /// <summary>
    /// Throws instead of degrading, unlike SupportsTools, which only reports false.
    /// </summary>
    private IToolAwareLLMProvider RequireToolAware() => _inner as IToolAwareLLMProvider
        ?? throw new InvalidOperationException("The provider under TokenizingLlmProvider does not implement IToolAwareLLMProvider.");

    /// <summary>The map and policy one call tokenizes and restores with.</summary>
    private Request Begin(CancellationToken cancellationToken)
    {
        // The policy is read once per call, so a request already under way keeps the policy it
        // started with.
        var policy = _policyProvider.GetPolicy();
        var map = new TokenMap();
        KnownValueScanner? known = null;
        ContextClaimEchoes? echoes = null;
        if (_claimed is not null)
        {
            // The generation is read first, so values echoed back after a clear are not learned
            // into the new configuration.
            var generation = _claimed.Generation;
            // SeedInto runs before BuildScanner and Echoes, and both of those receive the same
            // map.
            _claimed.SeedInto(map, policy);
            known = _claimed.BuildScanner(policy, map);
            echoes = _claimed.Echoes(map, generation);
        }

        return new Request(this, policy, map, known, echoes, cancellationToken);
    }

    /// <summary>
    /// Called from Request.Out for the message list, once per call that sends messages.
    /// </summary>
    [LoggerMessage(EventId = 1, Level = LogLevel.Debug, Message = "Outbound request tokenized: {Count} values replaced")]
    private partial void LogTokenized(int count);

    /// <summary>
    /// One instance per call, carrying the policy, map, scanner and echo tracker that every Out,
    /// Restore and Wrap of that call share.
    /// </summary>
    private sealed class Request(TokenizingLlmProvider owner, TokenizationPolicy policy, TokenMap map, KnownValueScanner? known,
        ContextClaimEchoes? echoes, CancellationToken cancellationToken)
    {
        /// <summary>
        /// Null stays null; any other string, including an empty one, goes through
        /// TypedValueTokenizer with the optional known-value scanner.
        /// </summary>
        public string? Out(string? text) => text is null
            ? null
            : TypedValueTokenizer.Tokenize(owner._tokenization, text, policy, map, known, cancellationToken);

        public IReadOnlyList<ChatMessage> Out(IReadOnlyList<ChatMessage> messages)
        {
            // Only Content is rewritten; the record copy keeps every other member. ToList forces
            // tokenization to happen here, once, before the count is logged; a lazy Select would
            // log first and tokenize again on every enumeration.
            var tokenized = messages.Select(message => message with { Content = Out(message.Content)! }).ToList();
            // The count is read from the shared map, so it reflects everything the map holds by
            // now, including entries from the system prompt tokenized just before.
            owner.LogTokenized(map.Count);
            return tokenized;
        }

        public string Restore(string text)
        {
            echoes?.Observe(text);
            return owner._tokenization.Detokenize(text, map);
        }

        /// <summary>
        /// ToolCalls stays null when the response has none; otherwise each call's Input is
        /// restored.
        /// </summary>
        public LlmResponse Restore(LlmResponse response) => response with
        {
            Content = Restore(response.Content),
            ToolCalls = response.ToolCalls?.Select(Restore).ToList(),
        };

        private ToolCall Restore(ToolCall call) => call with { Input = Restore(call.Input) };

        /// <summary>Tool inputs are JSON, so fakes are looked for in their JSON-escaped spelling.</summary>
        private JsonElement Restore(JsonElement input)
        {
            var raw = input.GetRawText();
            var restored = map.GetJsonEncodedDetokenizerSnapshot().Replace(raw);
            // When nothing was replaced, the original element is returned and no reparse happens.
            if (string.Equals(raw, restored, StringComparison.Ordinal)) return input;
            using var document = JsonDocument.Parse(restored);
            // Clone detaches the element from the document, which is disposed when this method
            // returns; without it the returned element could not be used.
            return document.RootElement.Clone();
        }

        /// <summary>A tool runs on the real values and hands the model its result tokenized.</summary>
        public Func<string, JsonElement, CancellationToken, Task<string>> Wrap(Func<string, JsonElement, CancellationToken, Task<string>> execute) =>
            async (name, input, ct) => Out(await execute(name, Restore(input), ct).ConfigureAwait(false))!;

        /// <summary>
        /// Streamed text is restored through a <see cref="StreamingDetokenizer"/>, which holds back
        /// a possible partial stand-in until the next delta completes it; a tool call or the final
        /// delta releases whatever is held first.
        /// </summary>
        public async IAsyncEnumerable<LlmDelta> Restore(IAsyncEnumerable<LlmDelta> deltas,
            [EnumeratorCancellation] CancellationToken ct = default)
        {
            // One StreamingDetokenizer per enumeration keeps held-back text across deltas and
            // shares the call's map and echo tracker.
            var stream = new StreamingDetokenizer(map, owner._tokenization, echoes);
            await foreach (var delta in deltas.WithCancellation(ct).ConfigureAwait(false))
            {
                // A delta without text pushes nothing, so on its own it releases none of the held
                // text.
                var text = delta.Text is null ? string.Empty : stream.Push(delta.Text);
                // A final delta empties the buffer through Flush; a tool call or tool result
                // releases text through FlushSegment, so restored text comes before the tool event
                // in the same delta.
                if (delta.IsFinal) text += stream.Flush();
                else if (delta.ToolCall is not null || delta.ToolResult is not null) text += stream.FlushSegment();

                var textOnly = delta with { Text = null } == new LlmDelta();
                if (textOnly && text.Length == 0) continue;
                yield return delta with
                {
                    Text = text.Length == 0 ? null : text,
                    Thinking = delta.Thinking is null ? null : Restore(delta.Thinking),
                    ToolCall = delta.ToolCall is null ? null : Restore(delta.ToolCall),
                    ToolResult = delta.ToolResult is null ? null : Restore(delta.ToolResult),
                };
            }

            // Anything still held when the inner stream ends, for example when no delta was marked
            // final, is sent as one closing text-only delta.
            var rest = stream.Flush();
            if (rest.Length > 0) yield return new LlmDelta(Text: rest);
        }
    }
}
