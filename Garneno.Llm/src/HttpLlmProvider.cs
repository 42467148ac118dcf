/*
 * Runs the round trips that every HTTP provider shares and leaves the wire format to subclasses.
 * Each public entry point builds a Request through NewRequest, which merges purpose overrides,
 * picks the model and converts turns once. RunToolLoopAsync or StreamToolLoopAsync then sends one
 * request per round through SendAsync and lets ReadReply or ReadStreamAsync fill a fresh Step. A
 * round that has tool calls, an executor and rounds to spare appends the step's AssistantMessage
 * and its ToolResults, then repeats. One budget spans all rounds, and each attempt gets its own
 * shorter deadline.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Garneno.Llm.Sanitizing;

namespace Garneno.Llm;

/// <summary>
/// What the HTTP providers share: purpose routing through <see cref="PurposeOverrides"/>, the
/// client-side tool loop (the model asks for tools, the executor answers, the next request carries
/// the answers) whole and streamed, and the mapping of HTTP failures onto the
/// <see cref="LlmException"/> family. Each provider supplies its wire format: how a request is
/// built, how a reply and a server-sent-event stream are read, and how tool results go back.
/// </summary>
public abstract class HttpLlmProvider : IToolAwareLLMProvider
{
    /// <summary>Rounds of tool calls one request may take before it is stopped.</summary>
    public const int MaxToolRounds = 16;

    protected HttpLlmProvider(HttpClient http, string defaultModel, PurposeOverrides? overrides)
    {
        // A null client throws at construction, while the default model is stored as given.
        ArgumentNullException.ThrowIfNull(http);
        Http = http;
        DefaultModel = defaultModel;
        // A null override set becomes PurposeOverrides.None, so later lookups need no null check.
        Overrides = overrides ?? PurposeOverrides.None;
    }

    protected HttpClient Http { get; }

    protected PurposeOverrides Overrides { get; }

    public abstract string ProviderName { get; }

    public string DefaultModel { get; }

    public virtual bool SupportsTools => true;

    /// <summary>
    /// The server-tool entry points check this flag and send no server tools when it is false.
    /// </summary>
    public virtual bool SupportsServerTools => false;

    /// <summary>The pinned model; else the main model for a primary purpose and the catalog's default
    /// (<see cref="CatalogDefaultFor"/>) for a background one.</summary>
    public string ResolveModelForPurpose(LlmPurpose purpose) =>
        Overrides.ModelFor(purpose)
        ?? (LlmPurposeClassifier.IsPrimaryPurpose(purpose) ? null : CatalogDefaultFor(purpose))
        ?? DefaultModel;

    /// <summary>The catalog's default model for a purpose on this provider, or null.</summary>
    protected virtual string? CatalogDefaultFor(LlmPurpose purpose) => null;

    /// <summary>One request as the provider builds it.</summary>
    protected sealed record Request(
        string Model,
        string? System,
        IReadOnlyList<JsonNode> Messages,
        int MaxTokens,
        LlmRequestOptions Options,
        IReadOnlyList<ToolDefinition> Tools,
        IReadOnlyList<ServerToolDefinition> ServerTools);

    /// <summary>What one round trip gave: the reply and the assistant message to replay next round.</summary>
    protected sealed class Step
    {
        public StringBuilder Text { get; } = new();
        public List<ToolCall> ToolCalls { get; } = [];
        public List<WebSearchCitation> Citations { get; } = [];
        /// <summary>
        /// Readers replace this value each round, and the loops add each round's value to a running
        /// total.
        /// </summary>
        public TokenUsage Usage { get; set; } = TokenUsage.Zero;
        /// <summary>
        /// Checked against RefusalStopReasons after each round; the streaming loop falls back to
        /// end_turn when it stays null.
        /// </summary>
        public string? StopReason { get; set; }
        public string? ModelId { get; set; }
        /// <summary>
        /// The reader must set this whenever ToolCalls is non-empty and tools will run, because
        /// both loops replay it with a null-forgiving dereference.
        /// </summary>
        public JsonNode? AssistantMessage { get; set; }
    }

    /// <summary>The stop reasons with which the provider reports a refusal under its content policy.</summary>
    protected virtual IReadOnlySet<string> RefusalStopReasons { get; } = new HashSet<string>(StringComparer.Ordinal);

    /// <summary>Throws <see cref="LlmContentPolicyException"/> for a step the provider refused.</summary>
    private void ThrowIfRefused(Step step)
    {
        // Runs after the whole step has been read, so in a stream the text deltas of a refused
        // step have already been yielded. The partial text travels with the exception, or null if
        // there is none.
        if (step.StopReason is { } reason && RefusalStopReasons.Contains(reason))
        {
            // The status is 200 because the refusal arrives in a successful reply, not as an HTTP
            // error.
            throw new LlmContentPolicyException($"{ProviderName}: the provider declined the request under its content policy ({reason}).",
                200, reason, step.Text.Length > 0 ? step.Text.ToString() : null);
        }
    }

    /// <summary>The provider-native messages for one chat turn.</summary>
    protected abstract IEnumerable<JsonNode> ToNative(ChatMessage message);

    /// <summary>The provider-native messages that answer the tool calls of a step.</summary>
    protected abstract IEnumerable<JsonNode> ToolResults(IReadOnlyList<(ToolCall Call, string Result)> results);

    protected abstract HttpRequestMessage BuildRequest(Request request, bool stream);

    /// <summary>Reads a whole reply into <paramref name="step"/>.</summary>
    protected abstract void ReadReply(JsonElement root, Step step, StreamContext context);

    /// <summary>
    /// Reads a server-sent-event stream into <paramref name="step"/>, yielding the text, thinking,
    /// server-tool and citation deltas as they arrive. Tool calls and usage go into the step.
    /// </summary>
    protected abstract IAsyncEnumerable<LlmDelta> ReadStreamAsync(
        IAsyncEnumerable<(string? Event, string Data)> events, Step step, StreamContext context, CancellationToken cancellationToken);

    /// <summary>Server-tool observation for a stream: the observer and the scrubber of the call.</summary>
    protected sealed record StreamContext(IOutboundQueryObserver? Observer, IOutboundQueryScrubber? Scrubber)
    {
        /// <summary>
        /// Has no observer and no scrubber, so Observe returns the query unchanged and reports it
        /// nowhere.
        /// </summary>
        public static StreamContext None { get; } = new(null, null);

        /// <summary>Scrubs and reports one outbound server-tool query; returns the scrubbed text.</summary>
        public string Observe(string toolName, string query)
        {
            // When a scrubber is present, the observer sees only the scrubbed text; without one,
            // the query passes through as is.
            var scrubbed = Scrubber?.Scrub(toolName, query) ?? query;
            Observer?.OnServerToolQuery(toolName, scrubbed);
            return scrubbed;
        }
    }

    // ----- ILLMProvider -----

    public Task<LlmResponse> CompleteAsync(string? systemPrompt, IReadOnlyList<ChatMessage> messages, string? model = null,
        int maxTokens = 4096, LlmRequestOptions? options = null, CancellationToken cancellationToken = default)
        => RunToolLoopAsync(NewRequest(model, systemPrompt, messages, maxTokens, options, null, [], []),
            null, StreamContext.None, cancellationToken);

    /// <summary>
    /// Purpose overloads pass no model, so NewRequest resolves it from the purpose; a null token
    /// limit falls back to 4096.
    /// </summary>
    public Task<LlmResponse> CompleteAsync(LlmPurpose purpose, string? system, IReadOnlyList<ChatMessage> messages,
        int? maxTokens = null, LlmRequestOptions? options = null, CancellationToken ct = default)
        => RunToolLoopAsync(NewRequest(null, system, messages, maxTokens ?? 4096, options, purpose, [], []),
            null, StreamContext.None, ct);

    public IAsyncEnumerable<LlmDelta> CompleteStreamingAsync(LlmPurpose purpose, string? systemPrompt,
        IReadOnlyList<ChatMessage> messages, int? maxOutputTokensOverride = null, LlmRequestOptions? options = null,
        CancellationToken cancellationToken = default)
        => StreamToolLoopAsync(NewRequest(null, systemPrompt, messages, maxOutputTokensOverride ?? 4096, options, purpose, [], []),
            null, StreamContext.None, cancellationToken);

    public IAsyncEnumerable<LlmDelta> CompleteStreamingAsync(string? systemPrompt, IReadOnlyList<ChatMessage> messages,
        string? model = null, int maxOutputTokens = 4096, LlmRequestOptions? options = null,
        CancellationToken cancellationToken = default)
        => StreamToolLoopAsync(NewRequest(model, systemPrompt, messages, maxOutputTokens, options, null, [], []),
            null, StreamContext.None, cancellationToken);

    // ----- IToolAwareLLMProvider -----

    public Task<LlmResponse> CompleteWithToolsAsync(string systemPrompt, IReadOnlyList<ChatMessage> messages,
        IReadOnlyList<ToolDefinition> tools, Func<string, JsonElement, CancellationToken, Task<string>> toolExecutor,
        string? model = null, int maxOutputTokens = 4096, LlmRequestOptions? options = null,
        CancellationToken cancellationToken = default)
        => RunToolLoopAsync(NewRequest(model, systemPrompt, messages, maxOutputTokens, options, null, tools, []),
            toolExecutor, StreamContext.None, cancellationToken);

    public IAsyncEnumerable<LlmDelta> CompleteWithToolsStreamingAsync(string systemPrompt, IReadOnlyList<ChatMessage> messages,
        IReadOnlyList<ToolDefinition> tools, Func<string, JsonElement, CancellationToken, Task<string>> toolExecutor,
        string? model = null, int maxOutputTokens = 4096, LlmRequestOptions? options = null,
        CancellationToken cancellationToken = default)
        => StreamToolLoopAsync(NewRequest(model, systemPrompt, messages, maxOutputTokens, options, null, tools, []),
            toolExecutor, StreamContext.None, cancellationToken);

    public IAsyncEnumerable<LlmDelta> CompleteWithToolsStreamingAsync(LlmPurpose purpose, string systemPrompt,
        IReadOnlyList<ChatMessage> messages, IReadOnlyList<ToolDefinition> tools,
        Func<string, JsonElement, CancellationToken, Task<string>> toolExecutor, int? maxOutputTokensOverride = null,
        LlmRequestOptions? options = null, CancellationToken cancellationToken = default)
        => StreamToolLoopAsync(NewRequest(null, systemPrompt, messages, maxOutputTokensOverride ?? 4096, options, purpose, tools, []),
            toolExecutor, StreamContext.None, cancellationToken);

    /// <summary>
    /// Server tools are dropped when the provider does not support them. The scrubber and the
    /// observer apply to the queries of every round.
    /// </summary>
    public IAsyncEnumerable<LlmDelta> CompleteWithServerToolsStreamingAsync(LlmPurpose purpose, string systemPrompt,
        IReadOnlyList<ChatMessage> messages, IReadOnlyList<ToolDefinition> tools, IReadOnlyList<ServerToolDefinition> serverTools,
        Func<string, JsonElement, CancellationToken, Task<string>> toolExecutor, IOutboundQueryObserver? queryObserver = null,
        IOutboundQueryScrubber? queryScrubber = null, int? maxOutputTokensOverride = null, LlmRequestOptions? options = null,
        CancellationToken cancellationToken = default)
        => StreamToolLoopAsync(
            NewRequest(null, systemPrompt, messages, maxOutputTokensOverride ?? 4096, options, purpose, tools,
                SupportsServerTools ? serverTools : []),
            toolExecutor, new StreamContext(queryObserver, queryScrubber), cancellationToken);

    /// <summary>
    /// No executor is passed, so the loop stops after the first round and any client tool calls
    /// simply appear in the response. Queries are observed without a scrubber.
    /// </summary>
    public Task<LlmResponse> CompleteWithServerToolsAsync(LlmPurpose purpose, string systemPrompt,
        IReadOnlyList<ChatMessage> messages, IReadOnlyList<ServerToolDefinition> serverTools,
        IOutboundQueryObserver? queryObserver = null, int? maxOutputTokensOverride = null, LlmRequestOptions? options = null,
        CancellationToken cancellationToken = default)
        => RunToolLoopAsync(
            NewRequest(null, systemPrompt, messages, maxOutputTokensOverride ?? 4096, options, purpose, [],
                SupportsServerTools ? serverTools : []),
            null, new StreamContext(queryObserver, null), cancellationToken);

    // ----- the loop -----

    private Request NewRequest(string? model, string? system, IReadOnlyList<ChatMessage> messages, int maxTokens,
        LlmRequestOptions? options, LlmPurpose? purpose, IReadOnlyList<ToolDefinition> tools,
        IReadOnlyList<ServerToolDefinition> serverTools)
    {
        // messages must not be null, while null tool lists become empty ones.
        ArgumentNullException.ThrowIfNull(messages);
        var effective = options ?? LlmRequestOptions.Empty;
        // The purpose argument, or failing that the options' own purpose, selects the overrides.
        // An explicit options.Purpose is still kept as the recorded purpose.
        if ((purpose ?? effective.Purpose) is { } p)
        {
            // Explicit values win. An override thinking budget is used only when no effort was
            // given, while an override effort fills an empty effort either way. If both overrides
            // apply, ThinkingBudget uses the budget first.
            effective = effective with
            {
                Purpose = effective.Purpose ?? p,
                ThinkingBudgetTokens = effective.ThinkingBudgetTokens ?? (effective.Effort is null ? Overrides.ThinkingBudgetFor(p) : null),
                Effort = effective.Effort ?? Overrides.EffortFor(p),
            };
        }
        // An explicit model wins. Otherwise only the purpose argument, not options.Purpose, goes
        // through ResolveModelForPurpose, and the default model is the last fallback.
        var resolvedModel = !string.IsNullOrWhiteSpace(model) ? model
            : purpose is { } q ? ResolveModelForPurpose(q)
            : DefaultModel;
        // Turns are converted to native messages once here and reused in every round; an empty
        // system prompt becomes null.
        return new Request(
            resolvedModel,
            string.IsNullOrEmpty(system) ? null : system,
            messages.SelectMany(ToNative).ToList(),
            maxTokens,
            effective,
            tools ?? [],
            serverTools ?? []);
    }

    /// <summary>The thinking budget a request asks for: explicit, else from its effort; 0 = none.</summary>
    protected static int ThinkingBudget(LlmRequestOptions options) =>
        options.ThinkingBudgetTokens ?? (options.Effort is { } effort ? LlmEffortResolver.ToBudgetTokens(effort) : 0);

    private async Task<LlmResponse> RunToolLoopAsync(Request request,
        Func<string, JsonElement, CancellationToken, Task<string>>? toolExecutor, StreamContext context,
        CancellationToken cancellationToken)
    {
        // One linked deadline covers every round, including tool execution time, and is disposed
        // when the loop returns.
        using var budget = CallBudget(cancellationToken);
        // Works on a private copy, so appended replies and tool results never change the request's
        // own list.
        var messages = request.Messages.ToList();
        var usage = TokenUsage.Zero;
        var allCalls = new List<ToolCall>();
        var citations = new List<WebSearchCitation>();
        var text = new StringBuilder();
        for (var round = 0; ; round++)
        {
            var step = new Step();
            // The request is rebuilt each round from the growing message list, and the HTTP
            // message is disposed once the reply has been read.
            using (var http = BuildRequest(request with { Messages = messages }, stream: false))
            {
                using var response = await SendAsync(http, HttpCompletionOption.ResponseContentRead, request.MaxTokens,
                    budget.Token, cancellationToken).ConfigureAwait(false);
                var body = await response.Content.ReadAsStringAsync(budget.Token).ConfigureAwait(false);
                // ParseJson turns a body that is not JSON into a server exception.
                using var doc = ParseJson(body);
                ReadReply(doc.RootElement, step, context);
            }
            // A refusal throws before this round's usage, calls or text are added.
            ThrowIfRefused(step);
            usage = usage.Add(step.Usage);
            allCalls.AddRange(step.ToolCalls);
            citations.AddRange(step.Citations);
            // The text of every round is concatenated, so text written before a tool call stays in
            // the final answer.
            text.Append(step.Text);
            // Stops on a round without calls, when there is no executor, or at the round limit.
            // With MaxToolRounds at 16, the round with index 15 returns even if it requested
            // tools, and those calls are reported unanswered.
            if (step.ToolCalls.Count == 0 || toolExecutor is null || round + 1 >= MaxToolRounds)
            {
                // The stop reason and model id come from the last round, and empty call and
                // citation lists become null.
                return new LlmResponse(text.ToString(), step.StopReason, usage,
                    allCalls.Count == 0 ? null : allCalls, citations.Count == 0 ? null : citations, step.ModelId ?? request.Model);
            }
            // The tools receive the caller's token, not the call budget's token.
            messages.AddRange(await AnswerToolsAsync(step, toolExecutor, cancellationToken).ConfigureAwait(false));
        }
    }

    private async IAsyncEnumerable<LlmDelta> StreamToolLoopAsync(Request request,
        Func<string, JsonElement, CancellationToken, Task<string>>? toolExecutor, StreamContext context,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // The same kind of call budget as the whole-reply loop, shared by every round and by the
        // reading of each stream.
        using var budget = CallBudget(cancellationToken);
        var messages = request.Messages.ToList();
        var usage = TokenUsage.Zero;
        for (var round = 0; ; round++)
        {
            var step = new Step();
            using (var http = BuildRequest(request with { Messages = messages }, stream: true))
            {
                // Reading only the headers lets SendAsync return as soon as they arrive, so its
                // attempt deadline covers only that wait; the body is then read under the call
                // budget.
                using var response = await SendAsync(http, HttpCompletionOption.ResponseHeadersRead, request.MaxTokens,
                    budget.Token, cancellationToken).ConfigureAwait(false);
                await using var body = await response.Content.ReadAsStreamAsync(budget.Token).ConfigureAwait(false);
                // Deltas are passed on as they arrive, before the round is checked for a refusal
                // or for tool calls.
                await foreach (var delta in ReadStreamAsync(ReadEventsAsync(body, budget.Token), step, context, budget.Token)
                                   .ConfigureAwait(false))
                {
                    yield return delta;
                }
            }
            ThrowIfRefused(step);
            // Usage is summed across rounds and reported once, in the closing delta.
            usage = usage.Add(step.Usage);
            // Uses the same stop rule as the whole-reply loop.
            var runTools = step.ToolCalls.Count > 0 && toolExecutor is not null && round + 1 < MaxToolRounds;
            if (!runTools)
            {
                // On the final round, any tool calls are emitted without results. One closing
                // delta then carries the summed usage, the stop reason (end_turn if none), the
                // model id and only the last round's citations.
                foreach (var call in step.ToolCalls)
                {
                    yield return new LlmDelta(ToolCall: call);
                }
                yield return new LlmDelta(Citations: step.Citations.Count == 0 ? null : step.Citations, Usage: usage,
                    StopReason: step.StopReason ?? "end_turn", ModelId: step.ModelId ?? request.Model);
                yield break;
            }
            // All calls of the round are announced first; then each is run in order and its result
            // emitted in a delta that carries the same call.
            foreach (var call in step.ToolCalls)
            {
                yield return new LlmDelta(ToolCall: call);
            }
            var answers = new List<(ToolCall Call, string Result)>();
            foreach (var call in step.ToolCalls)
            {
                // toolExecutor is non-null here because runTools required it.
                var result = await ExecuteToolAsync(toolExecutor!, call, cancellationToken).ConfigureAwait(false);
                answers.Add((call, result));
                yield return new LlmDelta(ToolCall: call, ToolResult: result);
            }
            // The assistant turn must come before its tool results in the next request.
            messages.Add(step.AssistantMessage!);
            messages.AddRange(ToolResults(answers));
        }
    }

    private async Task<IEnumerable<JsonNode>> AnswerToolsAsync(Step step,
        Func<string, JsonElement, CancellationToken, Task<string>> toolExecutor, CancellationToken cancellationToken)
    {
        // Tools run one at a time, in the order the model listed them.
        var answers = new List<(ToolCall Call, string Result)>();
        foreach (var call in step.ToolCalls)
        {
            answers.Add((call, await ExecuteToolAsync(toolExecutor, call, cancellationToken).ConfigureAwait(false)));
        }
        // The replayed assistant turn comes first, followed by the provider's result messages.
        return new[] { step.AssistantMessage! }.Concat(ToolResults(answers));
    }

    /// <summary>Runs one tool; a tool that throws answers with its error so the model can react.</summary>
    private static async Task<string> ExecuteToolAsync(Func<string, JsonElement, CancellationToken, Task<string>> toolExecutor,
        ToolCall call, CancellationToken cancellationToken)
    {
        // Any failure other than cancellation becomes a JSON string with an error field, which
        // goes back to the model as the tool's result. Cancellation propagates.
        try
        {
            return await toolExecutor(call.Name, call.Input, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return JsonSerializer.Serialize(new { error = ex.Message });
        }
    }

    // ----- HTTP -----

    /// <summary>The whole call's deadline (<see cref="LlmDeadline.AbsoluteCallBudgetSeconds"/>), tool rounds included.</summary>
    private static CancellationTokenSource CallBudget(CancellationToken cancellationToken)
    {
        // Linked to the caller's token, so either the caller or the budget can cancel; the caller
        // owns the source and disposes it.
        var budget = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        budget.CancelAfter(TimeSpan.FromSeconds(LlmDeadline.AbsoluteCallBudgetSeconds));
        return budget;
    }

    /// <summary>
    /// One attempt, bounded by <see cref="LlmDeadline.ComputeAttemptTimeout"/> for the requested
    /// output (for a stream: until its headers arrive). A deadline that passes without the caller
    /// cancelling is an <see cref="LlmTimeoutException"/>; a refused request maps through <see cref="MapError"/>.
    /// </summary>
    private async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, HttpCompletionOption completion, int maxTokens,
        CancellationToken callToken, CancellationToken cancellationToken)
    {
        // Each attempt's deadline depends on the requested output size and is linked to the call
        // budget, so the call budget still applies during the attempt.
        var attemptTimeout = LlmDeadline.ComputeAttemptTimeout(maxTokens);
        using var attempt = CancellationTokenSource.CreateLinkedTokenSource(callToken);
        attempt.CancelAfter(attemptTimeout);
        HttpResponseMessage response;
        try
        {
            response = await Http.SendAsync(request, completion, attempt.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException ex) when (!cancellationToken.IsCancellationRequested)
        {
            var seconds = callToken.IsCancellationRequested ? LlmDeadline.AbsoluteCallBudgetSeconds : (int)attemptTimeout.TotalSeconds;
            throw new LlmTimeoutException(LlmDeadline.TimeoutMessage(ProviderName, seconds), seconds, ex);
        }
        catch (HttpRequestException ex)
        {
            // Network-level failures become a transport exception that wraps the original.
            throw new LlmTransportException($"{ProviderName}: {ex.Message}", ex);
        }
        if (response.IsSuccessStatusCode)
        {
            return response;
        }
        // A failed response is disposed here after its body is read for the error message; a
        // successful one is handed back for the caller to dispose.
        using (response)
        {
            // The error body is read under the call budget, not under the attempt token.
            var body = await response.Content.ReadAsStringAsync(callToken).ConfigureAwait(false);
            throw MapError(response.StatusCode, ErrorMessage(body), response.Headers);
        }
    }

    /// <summary>The message of an error body, bounded (see <see cref="ProviderErrorText"/>).</summary>
    protected static string ErrorMessage(string body) => ProviderErrorText.Extract(body);

    /// <summary>Maps a failed HTTP status onto the <see cref="LlmException"/> family.</summary>
    protected virtual LlmException MapError(HttpStatusCode status, string message, HttpResponseHeaders headers) =>
        MapHttpError(ProviderName, status, message, headers);

    internal static LlmException MapHttpError(string providerName, HttpStatusCode status, string message, HttpResponseHeaders headers)
    {
        var code = (int)status;
        var text = $"{providerName} ({code}): {message}";
        // Message text is checked before the status code. A 400 saying prompt is too long counts
        // as a context overflow, and a 429 saying insufficient_quota counts as a credits error
        // rather than a rate limit.
        if (LooksLikeContextOverflow(message))
        {
            return new LlmContextOverflowException(text, code);
        }
        if (message.Contains("credit balance", StringComparison.OrdinalIgnoreCase)
            || message.Contains("insufficient_quota", StringComparison.OrdinalIgnoreCase))
        {
            return new LlmCreditsExhaustedException(text, code);
        }
        // The remaining cases go by status. Only 429 carries a Retry-After delay, and unlisted
        // codes below 500 become a plain LlmException.
        return code switch
        {
            401 or 403 => new LlmAuthException(text, code),
            402 => new LlmCreditsExhaustedException(text, code),
            408 => new LlmTimeoutException(text, code),
            413 => new LlmRequestTooLargeException(text, code),
            429 => new LlmRateLimitedException(text, code, RetryAfter(headers)),
            >= 500 => new LlmServerException(text, code),
            _ => new LlmException(text, code),
        };
    }

    /// <summary>GETs a model listing and returns its body; a failure maps onto the <see cref="LlmException"/> family.</summary>
    internal static async Task<string> GetListingAsync(HttpClient client, string path, string providerName,
        Func<HttpStatusCode, string, HttpResponseHeaders, LlmException>? mapError, CancellationToken cancellationToken)
    {
        HttpResponseMessage response;
        try
        {
            response = await client.GetAsync(path, cancellationToken).ConfigureAwait(false);
        }
        catch (TaskCanceledException ex) when (!cancellationToken.IsCancellationRequested)
        {
            // A cancellation the caller did not request is treated as the client's own timeout and
            // reported with the client's Timeout in seconds.
            throw new LlmTimeoutException($"{providerName}: the model listing timed out.", (int)client.Timeout.TotalSeconds, ex);
        }
        catch (HttpRequestException ex)
        {
            throw new LlmTransportException($"{providerName}: {ex.Message}", ex);
        }
        using (response)
        {
            // The body is read before the status is checked, so the error text can be extracted.
            var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                var message = ErrorMessage(body);
                // A provider mapper goes first; if it is absent or returns null, the generic
                // mapping applies.
                throw mapError?.Invoke(response.StatusCode, message, response.Headers)
                      ?? MapHttpError(providerName, response.StatusCode, message, response.Headers);
            }
            return body;
        }
    }

    /// <summary>
    /// Case-insensitive substring checks for these phrases.
    /// </summary>
    private static bool LooksLikeContextOverflow(string message) =>
        message.Contains("context length", StringComparison.OrdinalIgnoreCase)
        || message.Contains("context_length_exceeded", StringComparison.OrdinalIgnoreCase)
        || message.Contains("prompt is too long", StringComparison.OrdinalIgnoreCase)
        || message.Contains("context window", StringComparison.OrdinalIgnoreCase)
        || message.Contains("exceeds the maximum number of tokens", StringComparison.OrdinalIgnoreCase);

    /// <summary>The Retry-After header as a delay (seconds or an HTTP date).</summary>
    protected static TimeSpan? RetryAfter(HttpResponseHeaders headers)
    {
        // A relative delay takes precedence over a date.
        if (headers.RetryAfter?.Delta is { } delta)
        {
            return delta;
        }
        if (headers.RetryAfter?.Date is { } date)
        {
            // A date becomes a wait from now, clamped to zero if it has already passed; without
            // the header the result is null.
            var wait = date - DateTimeOffset.UtcNow;
            return wait > TimeSpan.Zero ? wait : TimeSpan.Zero;
        }
        return null;
    }

    private JsonDocument ParseJson(string body)
    {
        try
        {
            return JsonDocument.Parse(body);
        }
        catch (JsonException ex)
        {
            // A body that is not JSON becomes a server exception, so callers still see the
            // LlmException family.
            throw new LlmServerException($"{ProviderName}: the reply is not JSON ({ex.Message}).", ex);
        }
    }

    /// <summary>Reads server-sent events: (event name or null, data) per event; "[DONE]" ends the stream.</summary>
    protected static async IAsyncEnumerable<(string? Event, string Data)> ReadEventsAsync(Stream body,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // Reads line by line as UTF-8. Lines that start with neither event: nor data:, such as
        // comments, are skipped.
        using var reader = new StreamReader(body, Encoding.UTF8);
        string? eventName = null;
        var data = new StringBuilder();
        while (true)
        {
            var line = await reader.ReadLineAsync(cancellationToken).ConfigureAwait(false);
            // A blank line ends an event, and the end of the stream flushes the last one. An event
            // with no data lines is skipped.
            if (line is null || line.Length == 0)
            {
                if (data.Length > 0)
                {
                    var payload = data.ToString();
                    // The DONE sentinel ends reading without being yielded.
                    if (payload == "[DONE]")
                    {
                        yield break;
                    }
                    yield return (eventName, payload);
                }
                if (line is null)
                {
                    yield break;
                }
                // The name and the data are reset after every blank line, so each event starts
                // clean.
                eventName = null;
                data.Clear();
                continue;
            }
            if (line.StartsWith("event:", StringComparison.Ordinal))
            {
                // The name is the text after event:, trimmed of surrounding whitespace, and it
                // applies to the data lines of the current event.
                eventName = line[6..].Trim();
            }
            else if (line.StartsWith("data:", StringComparison.Ordinal))
            {
                // Several data lines in one event are joined with newlines, so data: a followed by
                // data: b gives a and b on two lines.
                if (data.Length > 0)
                {
                    data.Append('\n');
                }
                // All leading whitespace after the data: prefix is removed.
                data.Append(line.AsSpan(5).TrimStart());
            }
        }
    }

    /// <summary>Parses tool-call arguments; an empty or broken string becomes an empty object.</summary>
    protected static JsonElement ParseArguments(string? json)
    {
        if (!string.IsNullOrWhiteSpace(json))
        {
            try
            {
                using var doc = JsonDocument.Parse(json);
                // Cloned so the element stays usable after the document is disposed; invalid JSON
                // falls through to the empty object.
                return doc.RootElement.Clone();
            }
            catch (JsonException)
            {
            }
        }
        // Null, whitespace or unparsable input all yield an empty object.
        using var empty = JsonDocument.Parse("{}");
        return empty.RootElement.Clone();
    }

    /// <summary>A JSON request body.</summary>
    protected static HttpContent JsonBody(JsonNode body) =>
        new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");

    /// <summary>A <see cref="JsonElement"/> as a mutable node.</summary>
    protected static JsonNode? ToNode(JsonElement element) => JsonNode.Parse(element.GetRawText());

    /// <summary>The text of a turn with its text attachments appended.</summary>
    protected static string TextWithAttachments(ChatMessage message)
    {
        // Only Text attachments are appended, and other kinds are not included here. Example:
        // content hi with note.txt gives hi, a blank line, the attached-file header naming
        // note.txt, then the file's text.
        var texts = message.Attachments?.Where(a => a.Kind == AttachmentKind.Text).ToList();
        if (texts is null || texts.Count == 0)
        {
            // If there are no attachments, or none of text kind, the content is returned
            // unchanged.
            return message.Content;
        }
        var sb = new StringBuilder(message.Content);
        foreach (var attachment in texts)
        {
            sb.Append("\n\n--- attached file: ").Append(attachment.FileName).Append(" ---\n").Append(attachment.Text);
        }
        return sb.ToString();
    }

    /// <summary>An HTTP client whose own timeout is the whole-call budget; the per-attempt deadlines are shorter.</summary>
    protected static HttpClient NewClient(Uri? baseAddress) =>
        new() { BaseAddress = baseAddress, Timeout = TimeSpan.FromSeconds(LlmDeadline.AbsoluteCallBudgetSeconds) };
}
