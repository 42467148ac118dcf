/*
 * Streams one chat turn as agent events. It builds the request options and the output-token cap,
 * then chooses a plain, tool-calling or server-tool stream and relays each delta as text,
 * citation, web-search, token and done events. Tool calls run inside the provider's stream through
 * an executor that records each call in a shared pending list. That list is drained into
 * tool-section, chart and artifact events between deltas and once more at the end. A started audit
 * entry is followed by a completed or an error entry. A provider LlmException ends the turn with
 * an error event and then a done event.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Garneno.Agent.Tools;
using Garneno.Core.Audit;
using Garneno.Llm;
using Garneno.Llm.Knobs;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Garneno.Agent;

/// <summary>
/// The chat agent: streams one turn of the conversation. When the provider can call tools and
/// data is loaded, the provider runs the tool loop over the registry's tools, and the agent turns
/// each call into a tool-section event and hands on the charts and artifacts the tools queued.
/// Web search is offered as a server tool when the settings allow it and the provider has it.
/// </summary>
public sealed class ChatAgent : IChatAgent
{
    /// <summary>
    /// Compact, unindented JSON for the tool results handed back to the model.
    /// </summary>
    private static readonly JsonSerializerOptions ResultJson = new() { WriteIndented = false };

    private readonly ILLMProvider _llm;
    private readonly IAgentToolRegistry? _tools;
    private readonly IModelKnobsResolver? _knobs;
    private readonly int _maxOutputTokens;
    private readonly ILogger _logger;
    private readonly IAgentSettingsSnapshotProvider _settings;
    private readonly IAuditLog _auditLog;

    /// <summary>The audit log tool calls are written to (the self-test checks it is the app's one).</summary>
    private IAuditLog AuditLogForGuards => _auditLog;
    private readonly TimeProvider _time;
    private readonly IOutboundQueryObserver? _queryObserver;
    private readonly IOutboundQueryScrubber? _queryScrubber;

    public ChatAgent(
        ILLMProvider llm,
        IAgentToolRegistry? tools,
        IModelKnobsResolver? knobs,
        int maxOutputTokens,
        ILogger? logger,
        IAgentSettingsSnapshotProvider settings,
        IAuditLog? auditLog = null,
        TimeProvider? time = null,
        IOutboundQueryObserver? queryObserver = null,
        IOutboundQueryScrubber? queryScrubber = null)
    {
        ArgumentNullException.ThrowIfNull(llm);
        ArgumentNullException.ThrowIfNull(settings);
        _llm = llm;
        _tools = tools;
        _knobs = knobs;
        _maxOutputTokens = maxOutputTokens;
        _logger = logger ?? NullLogger.Instance;
        _settings = settings;
        _auditLog = auditLog ?? NoOpAuditLog.Instance;
        _time = time ?? TimeProvider.System;
        _queryObserver = queryObserver;
        _queryScrubber = queryScrubber;
    }

    /// <summary>
    /// True only when a registry was supplied and the provider reports tool support; RespondAsync
    /// also needs a context before it offers tools.
    /// </summary>
    public bool ToolsAvailable => _tools is not null && _llm is IToolAwareLLMProvider { SupportsTools: true };

    public async ValueTask<WebSearchStatus> GetWebSearchStatusAsync(CancellationToken cancellationToken = default)
    {
        var snapshot = await _settings.GetSnapshotAsync(cancellationToken).ConfigureAwait(false);
        // The settings switch is checked first, so TurnedOff is returned even when the provider
        // could search.
        if (!snapshot.ChatWebSearchEnabled) return WebSearchStatus.TurnedOff;
        return _llm is IToolAwareLLMProvider { SupportsServerTools: true } ? WebSearchStatus.Ready : WebSearchStatus.Unavailable;
    }

    public async IAsyncEnumerable<AgentEvent> RespondAsync(
        string systemPrompt,
        IReadOnlyList<ChatMessage> history,
        IAgentContext? context = null,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(systemPrompt);
        ArgumentNullException.ThrowIfNull(history);
        var snapshot = await _settings.GetSnapshotAsync(cancellationToken).ConfigureAwait(false);
        // Options come from the resolver for this provider and its chat model, and a null result
        // falls back to Empty. Purpose is overwritten with ChatAgent in every case.
        var options = (_knobs is null
                ? new LlmRequestOptions()
                : await _knobs.GetOptionsForAsync(_llm.ProviderName, _llm.ResolveModelForPurpose(LlmPurpose.ChatAgent), cancellationToken).ConfigureAwait(false)
                  ?? LlmRequestOptions.Empty)
            with { Purpose = LlmPurpose.ChatAgent };
        // A positive snapshot value overrides the constructor default; zero or a negative value
        // means _maxOutputTokens is used.
        var maxTokens = snapshot.MaxOutputTokens > 0 ? snapshot.MaxOutputTokens : _maxOutputTokens;

        var pendingCalls = new List<ToolCallEntry>();
        IAsyncEnumerable<LlmDelta> stream;
        // Tools need all three: a context to run against, a registry, and a provider that supports
        // tools. Without any one of them the turn is a plain streaming completion.
        if (context is not null && _tools is not null && _llm is IToolAwareLLMProvider { SupportsTools: true } toolAware)
        {
            // JsonDocument.Parse throws if a tool's schema string is not valid JSON, and that
            // exception surfaces from the turn before any event is produced.
            var definitions = _tools.All()
                .Select(t => new ToolDefinition(t.Name, t.Description, JsonDocument.Parse(t.ArgumentsSchema).RootElement))
                .ToList();
            // The provider calls this for each tool use. The pending list is locked here and in
            // DrainToolEvents, so recording and draining cannot interleave.
            Func<string, JsonElement, CancellationToken, Task<string>> executor = async (name, input, ct) =>
            {
                var result = await ExecuteToolAsync(context, name, input, ct).ConfigureAwait(false);
                // The raw argument JSON is kept next to the result so that the tool section shows
                // exactly what the model sent.
                lock (pendingCalls) pendingCalls.Add(new ToolCallEntry(name, input.GetRawText(), result));
                return result;
            };
            // Web search is added as a server tool only when the settings enable it and the
            // provider supports server tools, capped at ChatMaxWebSearches. The query observer and
            // scrubber are passed only on this path.
            stream = snapshot.ChatWebSearchEnabled && toolAware.SupportsServerTools
                ? toolAware.CompleteWithServerToolsStreamingAsync(LlmPurpose.ChatAgent, systemPrompt, history, definitions,
                    [ServerToolDefinition.WebSearch(snapshot.ChatMaxWebSearches)], executor, _queryObserver, _queryScrubber,
                    maxTokens, options, cancellationToken)
                : toolAware.CompleteWithToolsStreamingAsync(LlmPurpose.ChatAgent, systemPrompt, history, definitions, executor,
                    maxTokens, options, cancellationToken);
        }
        else
        {
            stream = _llm.CompleteStreamingAsync(LlmPurpose.ChatAgent, systemPrompt, history, maxTokens, options, cancellationToken);
        }

        await AuditAsync("started", history.Count, null, cancellationToken).ConfigureAwait(false);
        TokenUsage? usage = null;
        string reason = "end_turn";
        // The enumerator is driven by hand because C# does not allow a yield return inside a try
        // block that has a catch. Only MoveNextAsync is wrapped, and the error events are yielded
        // outside the try.
        await using var deltas = stream.GetAsyncEnumerator(cancellationToken);
        while (true)
        {
            LlmException? failure = null;
            try
            {
                if (!await deltas.MoveNextAsync().ConfigureAwait(false)) break;
            }
            catch (LlmException ex)
            {
                failure = ex;
            }

            if (failure is not null)
            {
                _logger.LogWarning(failure, "Chat turn failed: {Message}", failure.Message);
                // Tool calls that finished before the failure are still reported ahead of the
                // error event.
                foreach (var evt in DrainToolEvents(pendingCalls, context)) yield return evt;
                // CancellationToken.None lets the error audit entry be written even if the turn's
                // token is cancelled.
                await AuditAsync("error", history.Count, usage, CancellationToken.None).ConfigureAwait(false);
                yield return new AgentError(LlmErrorClassifier.ClassifyKind(failure), failure.Message, _llm.ProviderName,
                    LlmErrorClassifier.FindRetryAfter(failure));
                yield return new AgentDone("error", usage);
                yield break;
            }

            var delta = deltas.Current;
            // Drained before the delta's own content, so a tool section appears ahead of the text
            // that follows the call.
            foreach (var evt in DrainToolEvents(pendingCalls, context)) yield return evt;

            if (delta.ServerToolQuery is { } query)
            {
                // The query shown to the user goes through the same scrubber as outbound queries
                // when one is set.
                var scrubbed = _queryScrubber?.Scrub(ServerToolDefinition.WebSearchName, query) ?? query;
                yield return new AgentWebSearch(scrubbed, [], Blocked: false);
            }

            if (!string.IsNullOrEmpty(delta.Text)) yield return new AgentText(delta.Text);
            if (delta.Citations is { Count: > 0 } citations) yield return new AgentCitations(citations);
            if (delta.Usage is { } u)
            {
                usage = u;
                yield return new AgentTokensDelta(u.InputTokens, u.OutputTokens);
            }

            // The stop reason of a final delta replaces the end_turn default; a stream with no
            // final delta keeps end_turn.
            if (delta.IsFinal) reason = delta.StopReason!;
        }

        // Catches calls recorded after the last delta was read.
        foreach (var evt in DrainToolEvents(pendingCalls, context)) yield return evt;
        await AuditAsync("completed", history.Count, usage, CancellationToken.None).ConfigureAwait(false);
        yield return new AgentDone(reason, usage);
    }

    /// <summary>
    /// Every outcome becomes a JSON string for the model: an unknown name or a thrown exception
    /// becomes an error object instead of ending the turn, and only cancellation propagates. It is
    /// reached only through the executor, which exists only when _tools is set.
    /// </summary>
    private async Task<string> ExecuteToolAsync(IAgentContext context, string name, JsonElement input, CancellationToken ct)
    {
        var tool = _tools!.Get(name);
        if (tool is null)
        {
            return JsonSerializer.Serialize(new { error = $"unknown tool '{name}'" }, ResultJson);
        }

        try
        {
            var result = await tool.InvokeAsync(context, input, ct).ConfigureAwait(false);
            return JsonSerializer.Serialize(result, ResultJson);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Chat tool {Tool} failed", name);
            return JsonSerializer.Serialize(new { error = ex.Message }, ResultJson);
        }
    }

    /// <summary>
    /// Copies and clears the list under the lock, so each call is reported exactly once. Charts and
    /// artifacts are drained only when at least one call was pending, so anything queued without a
    /// call waits for a later drain.
    /// </summary>
    private static IEnumerable<AgentEvent> DrainToolEvents(List<ToolCallEntry> pendingCalls, IAgentContext? context)
    {
        ToolCallEntry[] calls;
        lock (pendingCalls)
        {
            calls = [.. pendingCalls];
            pendingCalls.Clear();
        }

        if (calls.Length == 0 || context is null) yield break;
        yield return new AgentToolSection(calls);
        foreach (var chart in context.DrainCharts()) yield return new AgentChart(chart);
        foreach (var artifact in context.DrainArtifacts()) yield return new AgentArtifact(artifact);
    }

    /// <summary>
    /// The payload records the history length as turns and the provider, plus the token counts when
    /// usage is known.
    /// </summary>
    private Task AuditAsync(string action, int turns, TokenUsage? usage, CancellationToken ct)
    {
        var payload = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["turns"] = turns.ToString(CultureInfo.InvariantCulture),
            ["provider"] = _llm.ProviderName,
        };
        if (usage is not null)
        {
            payload["input_tokens"] = usage.InputTokens.ToString(CultureInfo.InvariantCulture);
            payload["output_tokens"] = usage.OutputTokens.ToString(CultureInfo.InvariantCulture);
        }

        return _auditLog.AppendAsync(new AuditEntry(_time.GetUtcNow(), "chat", action, "chat turn", payload), ct);
    }
}
