using System.Diagnostics;
using System.Globalization;
using System.Text.Json;
using Garneno.Core.Audit;
using Garneno.Core.Diagnostics;
using Garneno.Llm;
using Microsoft.Extensions.Logging;

namespace Garneno.App.Services;

/// <summary>
/// Tool-aware provider decorator that records every finished LLM call: one "llm" audit entry
/// (action "call" or "error", subject "model via provider", with purpose, token counts, duration,
/// stop reason and exception type — what the Activity panel and the report usage totals read) and
/// one <see cref="LlmCallRecord"/> for the session token ledger. It sits over the tokenizer, so
/// what it sees has already been privacy-scrubbed; the fallback executor resolves the model a
/// purpose routes to.
/// </summary>
public sealed partial class LlmActivityRecorder : IToolAwareLLMProvider
{
    private readonly ILLMProvider _inner;
    private readonly IAuditLog _auditLog;
    private readonly ILogger<LlmActivityRecorder> _logger;
    private readonly FallbackChainExecutor _executor;
    private readonly ILlmCallSink _callSink;

    public LlmActivityRecorder(
        ILLMProvider inner,
        IAuditLog auditLog,
        ILogger<LlmActivityRecorder> logger,
        FallbackChainExecutor executor,
        ILlmCallSink callSink)
    {
        ArgumentNullException.ThrowIfNull(inner);
        ArgumentNullException.ThrowIfNull(auditLog);
        ArgumentNullException.ThrowIfNull(logger);
        ArgumentNullException.ThrowIfNull(executor);
        ArgumentNullException.ThrowIfNull(callSink);
        _inner = inner;
        _auditLog = auditLog;
        _logger = logger;
        _executor = executor;
        _callSink = callSink;
    }

    public string ProviderName => _inner.ProviderName;
    public string DefaultModel => _inner.DefaultModel;
    /// <summary>
    /// Tool support is reported only when the inner provider is tool-aware and says it supports
    /// tools.
    /// </summary>
    public bool SupportsTools => _inner is IToolAwareLLMProvider { SupportsTools: true };
    public bool SupportsServerTools => _inner is IToolAwareLLMProvider { SupportsServerTools: true };

    public string ResolveModelForPurpose(LlmPurpose purpose) => _executor.ResolveModelForPurpose(purpose);

    public Task<LlmResponse> CompleteAsync(string? systemPrompt, IReadOnlyList<ChatMessage> messages, string? model = null,
        int maxTokens = 4096, LlmRequestOptions? options = null, CancellationToken cancellationToken = default) =>
        RecordAsync(options?.Purpose, model, () => _inner.CompleteAsync(systemPrompt, messages, model, maxTokens, options, cancellationToken));

    public Task<LlmResponse> CompleteAsync(LlmPurpose purpose, string? system, IReadOnlyList<ChatMessage> messages,
        int? maxTokens = null, LlmRequestOptions? options = null, CancellationToken ct = default) =>
        RecordAsync(purpose, null, () => _inner.CompleteAsync(purpose, system, messages, maxTokens, options, ct));

    public IAsyncEnumerable<LlmDelta> CompleteStreamingAsync(LlmPurpose purpose, string? systemPrompt,
        IReadOnlyList<ChatMessage> messages, int? maxOutputTokensOverride = null, LlmRequestOptions? options = null,
        CancellationToken cancellationToken = default) =>
        RecordStreamAsync(purpose, null,
            _inner.CompleteStreamingAsync(purpose, systemPrompt, messages, maxOutputTokensOverride, options, cancellationToken),
            cancellationToken);

    public IAsyncEnumerable<LlmDelta> CompleteStreamingAsync(string? systemPrompt, IReadOnlyList<ChatMessage> messages,
        string? model = null, int maxOutputTokens = 4096, LlmRequestOptions? options = null,
        CancellationToken cancellationToken = default) =>
        RecordStreamAsync(options?.Purpose, model,
            _inner.CompleteStreamingAsync(systemPrompt, messages, model, maxOutputTokens, options, cancellationToken),
            cancellationToken);

    public Task<LlmResponse> CompleteWithToolsAsync(string systemPrompt, IReadOnlyList<ChatMessage> messages,
        IReadOnlyList<ToolDefinition> tools, Func<string, JsonElement, CancellationToken, Task<string>> toolExecutor,
        string? model = null, int maxOutputTokens = 4096, LlmRequestOptions? options = null,
        CancellationToken cancellationToken = default) =>
        RecordAsync(options?.Purpose, model, () => ToolAware().CompleteWithToolsAsync(
            systemPrompt, messages, tools, toolExecutor, model, maxOutputTokens, options, cancellationToken));

    public IAsyncEnumerable<LlmDelta> CompleteWithToolsStreamingAsync(string systemPrompt, IReadOnlyList<ChatMessage> messages,
        IReadOnlyList<ToolDefinition> tools, Func<string, JsonElement, CancellationToken, Task<string>> toolExecutor,
        string? model = null, int maxOutputTokens = 4096, LlmRequestOptions? options = null,
        CancellationToken cancellationToken = default) =>
        RecordStreamAsync(options?.Purpose, model, ToolAware().CompleteWithToolsStreamingAsync(
            systemPrompt, messages, tools, toolExecutor, model, maxOutputTokens, options, cancellationToken), cancellationToken);

    public IAsyncEnumerable<LlmDelta> CompleteWithToolsStreamingAsync(LlmPurpose purpose, string systemPrompt,
        IReadOnlyList<ChatMessage> messages, IReadOnlyList<ToolDefinition> tools,
        Func<string, JsonElement, CancellationToken, Task<string>> toolExecutor, int? maxOutputTokensOverride = null,
        LlmRequestOptions? options = null, CancellationToken cancellationToken = default) =>
        RecordStreamAsync(purpose, null, ToolAware().CompleteWithToolsStreamingAsync(
            purpose, systemPrompt, messages, tools, toolExecutor, maxOutputTokensOverride, options, cancellationToken), cancellationToken);

    public IAsyncEnumerable<LlmDelta> CompleteWithServerToolsStreamingAsync(LlmPurpose purpose, string systemPrompt,
        IReadOnlyList<ChatMessage> messages, IReadOnlyList<ToolDefinition> tools, IReadOnlyList<ServerToolDefinition> serverTools,
        Func<string, JsonElement, CancellationToken, Task<string>> toolExecutor, IOutboundQueryObserver? queryObserver = null,
        IOutboundQueryScrubber? queryScrubber = null, int? maxOutputTokensOverride = null, LlmRequestOptions? options = null,
        CancellationToken cancellationToken = default) =>
        RecordStreamAsync(purpose, null, ToolAware().CompleteWithServerToolsStreamingAsync(
            purpose, systemPrompt, messages, tools, serverTools, toolExecutor, queryObserver, queryScrubber,
            maxOutputTokensOverride, options, cancellationToken), cancellationToken);

    public Task<LlmResponse> CompleteWithServerToolsAsync(LlmPurpose purpose, string systemPrompt,
        IReadOnlyList<ChatMessage> messages, IReadOnlyList<ServerToolDefinition> serverTools,
        IOutboundQueryObserver? queryObserver = null, int? maxOutputTokensOverride = null, LlmRequestOptions? options = null,
        CancellationToken cancellationToken = default) =>
        RecordAsync(purpose, null, () => ToolAware().CompleteWithServerToolsAsync(
            purpose, systemPrompt, messages, serverTools, queryObserver, maxOutputTokensOverride, options, cancellationToken));

    /// <summary>
    /// For the task-returning tool calls, this throw happens inside the recorded call and is logged
    /// as an error. For the streaming ones it happens while the arguments are built, so nothing is
    /// recorded.
    /// </summary>
    private IToolAwareLLMProvider ToolAware() => _inner as IToolAwareLLMProvider
        ?? throw new InvalidOperationException("Inner provider does not implement IToolAwareLLMProvider.");

    private async Task<LlmResponse> RecordAsync(LlmPurpose? purpose, string? model, Func<Task<LlmResponse>> call)
    {
        var started = Stopwatch.GetTimestamp();
        try
        {
            // A model reported by the response wins over the requested one.
            var response = await call().ConfigureAwait(false);
            Record(purpose, response.ModelId ?? model, response.Usage, response.StopReason, null, started);
            return response;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Record(purpose, model, null, null, ex, started);
            throw;
        }
    }

    /// <summary>
    /// The timer starts when the caller begins enumerating, not when the inner stream is created.
    /// </summary>
    private async IAsyncEnumerable<LlmDelta> RecordStreamAsync(LlmPurpose? purpose, string? model,
        IAsyncEnumerable<LlmDelta> stream, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken)
    {
        var started = Stopwatch.GetTimestamp();
        TokenUsage? usage = null;
        string? stopReason = null;
        await using var deltas = stream.GetAsyncEnumerator(cancellationToken);
        while (true)
        {
            // The catch wraps only MoveNextAsync, because a yield return cannot sit inside a try
            // that has a catch.
            try
            {
                if (!await deltas.MoveNextAsync().ConfigureAwait(false)) break;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // The error record keeps whatever usage had arrived before the failure.
                Record(purpose, model, usage, null, ex, started);
                throw;
            }

            var delta = deltas.Current;
            // The last non-null value wins; a delta that lacks usage, model or stop reason does
            // not erase an earlier one.
            usage = delta.Usage ?? usage;
            model = delta.ModelId ?? model;
            stopReason = delta.StopReason ?? stopReason;
            // If the caller stops enumerating early, or cancellation ends the stream, the record
            // after the loop never runs.
            yield return delta;
        }

        // Exactly one record is written, and only after the stream ends normally.
        Record(purpose, model, usage, stopReason, null, started);
    }

    private void Record(LlmPurpose? purpose, string? model, TokenUsage? usage, string? stopReason, Exception? error, long started)
    {
        // The model is the reported or requested one, else the model the purpose routes to, else
        // the inner provider's default.
        var resolvedModel = !string.IsNullOrEmpty(model) ? model
            : purpose is { } p ? _executor.ResolveModelForPurpose(p) : _inner.DefaultModel;
        var purposeName = purpose?.ToString() ?? string.Empty;
        var durationMs = (long)Stopwatch.GetElapsedTime(started).TotalMilliseconds;
        var payload = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["provider"] = _inner.ProviderName,
            ["purpose"] = purposeName,
            ["requested_model"] = resolvedModel,
            ["input_tokens"] = (usage?.InputTokens ?? 0).ToString(CultureInfo.InvariantCulture),
            ["output_tokens"] = (usage?.OutputTokens ?? 0).ToString(CultureInfo.InvariantCulture),
            ["cached_input_tokens"] = (usage?.CachedInputTokens ?? 0).ToString(CultureInfo.InvariantCulture),
            ["duration_ms"] = durationMs.ToString(CultureInfo.InvariantCulture),
        };
        if (stopReason is not null) payload["stop_reason"] = stopReason;
        if (error is not null) payload["exception_type"] = error.GetType().Name;

        _callSink.Record(new LlmCallRecord(DateTimeOffset.UtcNow, purposeName, resolvedModel,
            usage?.InputTokens ?? 0, usage?.OutputTokens ?? 0, usage?.CachedInputTokens ?? 0, 0, error is not null));
        // Not awaited: the caller's reply is not held back by the audit write.
        _ = AppendAsync(new AuditEntry(DateTimeOffset.UtcNow, "llm", error is null ? "call" : "error",
            $"{resolvedModel} via {_inner.ProviderName}", payload));
    }

    private async Task AppendAsync(AuditEntry entry)
    {
        try
        {
            // CancellationToken.None keeps the audit write from being tied to the caller's
            // cancellation.
            await _auditLog.AppendAsync(entry, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            LogAuditFailed(ex);
        }
    }

    [LoggerMessage(EventId = 1, Level = LogLevel.Warning, Message = "Could not write the LLM activity audit entry")]
    private partial void LogAuditFailed(Exception ex);
}
