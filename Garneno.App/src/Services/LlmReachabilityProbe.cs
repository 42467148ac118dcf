namespace Garneno.App.Services;

using System.Runtime.CompilerServices;
using System.Text.Json;
using Garneno.Llm;

/// <summary>
/// Decorator that wraps an <see cref="ILLMProvider"/> and reports
/// observed reachability into the shared <see cref="ILlmReachabilityTracker"/>
/// as a side effect of every LLM call.
/// 
/// Sits OUTSIDE the driver's existing stack
/// (e.g. <c>LlmActivityRecorder(TokenizingLlmProvider(LoggingLlmProvider(base)))</c>)
/// so that successful calls mark reachable and reachability-signal exceptions
/// (<see cref="HttpRequestException"/>, <see cref="IOException"/>,
/// <see cref="LlmException"/>, <see cref="JsonException"/>) mark unreachable
/// before being re-thrown.
///
/// Streaming wrappers cancellation is exempt from the unreachable mark,
/// because the user pressing "Stop" on a chat doesn't say anything about
/// the server's reachability.
/// </summary>
public sealed class LlmReachabilityProbe : IToolAwareLLMProvider
{
	private readonly ILLMProvider _inner;
	private readonly ILlmReachabilityTracker _tracker;

	public LlmReachabilityProbe(ILLMProvider inner, ILlmReachabilityTracker tracker)
	{
		ArgumentNullException.ThrowIfNull(inner);
		ArgumentNullException.ThrowIfNull(tracker);
		_inner = inner;
		_tracker = tracker;
	}

	public string ProviderName => _inner.ProviderName;
	public string DefaultModel => _inner.DefaultModel;

	public string ResolveModelForPurpose(LlmPurpose purpose)
		=> _inner.ResolveModelForPurpose(purpose);

	public async Task<LlmResponse> CompleteAsync(
		string systemPrompt,
		IReadOnlyList<ChatMessage> messages,
		string? model = null,
		int maxOutputTokens = 4096,
		LlmRequestOptions? options = null,
		CancellationToken cancellationToken = default)
	{
		try
		{
			var response = await _inner
				.CompleteAsync(systemPrompt, messages, model, maxOutputTokens, options, cancellationToken)
				.ConfigureAwait(false);
			// The call counts as reachable only after the inner call completes. That includes
			// every layer beneath this one, so this probe must be the outermost wrapper for a
			// failure in any layer to be seen.
			_tracker.MarkReachable();
			return response;
		}
		catch (OperationCanceledException)
		{
			// Don't touch state on cancellation: the user pressing Stop
			// isn't evidence the server is broken.
			throw;
		}
		catch (Exception ex) when (IsReachabilitySignal(ex))
		{
			// The exception is rethrown unchanged after recording, so callers still see the
			// original failure.
			_tracker.MarkFailure(ex);
			throw;
		}
	}

	public async Task<LlmResponse> CompleteAsync(
		LlmPurpose purpose,
		string systemPrompt,
		IReadOnlyList<ChatMessage> messages,
		int? maxOutputTokensOverride = null,
		LlmRequestOptions? options = null,
		CancellationToken cancellationToken = default)
	{
		try
		{
			var response = await _inner
				.CompleteAsync(purpose, systemPrompt, messages, maxOutputTokensOverride, options, cancellationToken)
				.ConfigureAwait(false);
			_tracker.MarkReachable();
			return response;
		}
		catch (OperationCanceledException)
		{
			throw;
		}
		catch (Exception ex) when (IsReachabilitySignal(ex))
		{
			_tracker.MarkFailure(ex);
			throw;
		}
	}

	public IAsyncEnumerable<LlmDelta> CompleteStreamingAsync(
		LlmPurpose purpose,
		string systemPrompt,
		IReadOnlyList<ChatMessage> messages,
		int? maxOutputTokensOverride = null,
		LlmRequestOptions? options = null,
		CancellationToken cancellationToken = default)
	{
		// The inner stream is created eagerly, but it is enumerated only when the caller iterates.
		// Any exception thrown while the inner provider builds the enumerable escapes here without
		// being probed.
		return ProbeStreamingAsync(
			_inner.CompleteStreamingAsync(
				purpose, systemPrompt, messages, maxOutputTokensOverride, options, cancellationToken),
			cancellationToken);
	}

	public IAsyncEnumerable<LlmDelta> CompleteStreamingAsync(
		string systemPrompt,
		IReadOnlyList<ChatMessage> messages,
		string? model = null,
		int maxOutputTokens = 4096,
		LlmRequestOptions? options = null,
		CancellationToken cancellationToken = default)
	{
		return ProbeStreamingAsync(
			_inner.CompleteStreamingAsync(
				systemPrompt, messages, model, maxOutputTokens, options, cancellationToken),
			cancellationToken);
	}

	// ---------------- IToolAwareLLMProvider ----------------

	public bool SupportsTools
		=> _inner is IToolAwareLLMProvider tap && tap.SupportsTools;

	public async Task<LlmResponse> CompleteWithToolsAsync(
		string systemPrompt,
		IReadOnlyList<ChatMessage> messages,
		IReadOnlyList<ToolDefinition> tools,
		Func<string, JsonElement, CancellationToken, Task<string>> toolExecutor,
		string? model = null,
		int maxOutputTokens = 4096,
		LlmRequestOptions? options = null,
		CancellationToken cancellationToken = default)
	{
		// A missing tool layer is a wiring error and not a server outcome, so it is thrown before
		// the try block and never reaches the tracker.
		if (_inner is not IToolAwareLLMProvider tap)
		{
			throw new InvalidOperationException(
				"Inner provider does not implement IToolAwareLLMProvider. " +
				"Wire a tool-aware provider (e.g. LlmActivityRecorder over TokenizingLlmProvider) " +
				"before LlmReachabilityProbe.");
		}

		try
		{
			var response = await tap
				.CompleteWithToolsAsync(
					systemPrompt, messages, tools, toolExecutor,
					model, maxOutputTokens, options, cancellationToken)
				.ConfigureAwait(false);
			_tracker.MarkReachable();
			return response;
		}
		catch (OperationCanceledException)
		{
			throw;
		}
		catch (Exception ex) when (IsReachabilitySignal(ex))
		{
			_tracker.MarkFailure(ex);
			throw;
		}
	}

	public IAsyncEnumerable<LlmDelta> CompleteWithToolsStreamingAsync(
		string systemPrompt,
		IReadOnlyList<ChatMessage> messages,
		IReadOnlyList<ToolDefinition> tools,
		Func<string, JsonElement, CancellationToken, Task<string>> toolExecutor,
		string? model = null,
		int maxOutputTokens = 4096,
		LlmRequestOptions? options = null,
		CancellationToken cancellationToken = default)
	{
		if (_inner is not IToolAwareLLMProvider tap)
		{
			throw new InvalidOperationException(
				"Inner provider does not implement IToolAwareLLMProvider. " +
				"Wire a tool-aware provider (e.g. LlmActivityRecorder over TokenizingLlmProvider) " +
				"before LlmReachabilityProbe.");
		}
		return ProbeStreamingAsync(
			tap.CompleteWithToolsStreamingAsync(
				systemPrompt, messages, tools, toolExecutor,
				model, maxOutputTokens, options, cancellationToken),
			cancellationToken);
	}

	public IAsyncEnumerable<LlmDelta> CompleteWithToolsStreamingAsync(
		LlmPurpose purpose,
		string systemPrompt,
		IReadOnlyList<ChatMessage> messages,
		IReadOnlyList<ToolDefinition> tools,
		Func<string, JsonElement, CancellationToken, Task<string>> toolExecutor,
		int? maxOutputTokensOverride = null,
		LlmRequestOptions? options = null,
		CancellationToken cancellationToken = default)
	{
		if (_inner is not IToolAwareLLMProvider tap)
		{
			throw new InvalidOperationException(
				"Inner provider does not implement IToolAwareLLMProvider. " +
				"Wire a tool-aware provider (e.g. LlmActivityRecorder over TokenizingLlmProvider) " +
				"before LlmReachabilityProbe.");
		}
		return ProbeStreamingAsync(
			tap.CompleteWithToolsStreamingAsync(
				purpose, systemPrompt, messages, tools, toolExecutor,
				maxOutputTokensOverride, options, cancellationToken),
			cancellationToken);
	}

	// ---------------- IToolAwareLLMProvider — server-side tools ----------------

	public bool SupportsServerTools
		=> _inner is IToolAwareLLMProvider tap && tap.SupportsServerTools;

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
	{
		// messages is the only argument checked here. Its check runs eagerly, before the stream is
		// ever enumerated.
		ArgumentNullException.ThrowIfNull(messages);
		if (_inner is not IToolAwareLLMProvider tap)
		{
			throw new InvalidOperationException(
				"Inner provider does not implement IToolAwareLLMProvider.");
		}
		return ProbeStreamingAsync(
			tap.CompleteWithServerToolsStreamingAsync(
				purpose, systemPrompt, messages, tools, serverTools, toolExecutor,
				queryObserver, queryScrubber, maxOutputTokensOverride, options, cancellationToken),
			cancellationToken);
	}

	public async Task<LlmResponse> CompleteWithServerToolsAsync(
		LlmPurpose purpose,
		string systemPrompt,
		IReadOnlyList<ChatMessage> messages,
		IReadOnlyList<ServerToolDefinition> serverTools,
		IOutboundQueryObserver? queryObserver = null,
		int? maxOutputTokensOverride = null,
		LlmRequestOptions? options = null,
		CancellationToken cancellationToken = default)
	{
		// The fallback goes through this probe's own CompleteAsync. Reachability is therefore
		// still recorded exactly once for that call.
		if (_inner is not IToolAwareLLMProvider tap)
		{
			// No tool layer — degrade to the regular completion path so the
			// caller still gets a reply. The server_tool_use / result blocks
			// won't be surfaced.
			return await CompleteAsync(purpose, systemPrompt, messages, maxOutputTokensOverride, options, cancellationToken)
				.ConfigureAwait(false);
		}

		try
		{
			// The non-streaming server-tool call passes no scrubber because this overload takes
			// none.
			var response = await tap.CompleteWithServerToolsAsync(
				purpose, systemPrompt, messages, serverTools, queryObserver,
				maxOutputTokensOverride, options, cancellationToken).ConfigureAwait(false);
			_tracker.MarkReachable();
			return response;
		}
		catch (OperationCanceledException)
		{
			throw;
		}
		catch (Exception ex) when (IsReachabilitySignal(ex))
		{
			_tracker.MarkFailure(ex);
			throw;
		}
	}

	/// <summary>
	/// Reachability-signal exceptions the probe marks as failures.
	///
	/// Crucially **not** matched here:
	/// - <see cref="OperationCanceledException"/> — user pressed Stop, no info about reachability
	/// - <see cref="LlmNotConfiguredException"/> — the provider isn't configured yet; flagging
	///   the server as "unreachable" would lie.
	/// </summary>
	private static bool IsReachabilitySignal(Exception ex)
	{
		// The not-configured check runs before the type switch. An LlmException that stands for
		// missing setup would otherwise match below and mark the server as down. Because AppearsIn
		// takes the whole exception, any inspection of wrapped exceptions is done there.
		if (LlmNotConfiguredException.AppearsIn(ex))
		{
			return false;
		}

		// Types not listed here, such as InvalidOperationException or ArgumentException, propagate
		// without changing the tracker state. Derived types also match, so TaskCanceledException
		// is an IOException-free case that is already handled by the OperationCanceledException
		// catch in the callers.
		return ex switch
		{
			LlmException => true,
			IOException => true,
			HttpRequestException => true,
			JsonException => true,
			_ => false
		};
	}

	// Shared streaming probe wrapper — for failures propagated through an
	// async iterator we have to wire the mark inside the underlying
	// enumeration loop, since `yield return` won't let us hook a try/catch
	// at every MoveNextAsync boundary.
	private async IAsyncEnumerable<LlmDelta> ProbeStreamingAsync(
		IAsyncEnumerable<LlmDelta> source,
		[EnumeratorCancellation] CancellationToken cancellationToken)
	{
		// The token is passed to the source enumerator as well as being captured through
		// EnumeratorCancellation. Because of that, a token supplied later through WithCancellation
		// reaches the inner stream. Disposal via await using runs on every exit path: clean end,
		// rethrow, or the consumer breaking early.
		await using var enumerator = source.GetAsyncEnumerator(cancellationToken);
		while (true)
		{
			LlmDelta? delta = null;
			Exception? caught = null;
			bool hasNext;
			try
			{
				// Only MoveNextAsync is guarded. Exceptions thrown by the consumer between yields
				// never pass through this loop, so they are never classified.
				hasNext = await enumerator.MoveNextAsync().ConfigureAwait(false);
				if (hasNext)
				{
					delta = enumerator.Current;
				}
			}
			catch (OperationCanceledException)
			{
				// Cancellation is not a network outcome; let it propagate
				// up the consumer.
				throw;
			}
			catch (Exception ex) when (IsReachabilitySignal(ex))
			{
				caught = ex;
				hasNext = false;
			}

			if (caught is not null)
			{
				_tracker.MarkFailure(caught);
				// The exception is stored in the catch and rethrown here because a yield return
				// cannot sit inside a try with a catch clause. "throw caught" resets the stack
				// trace to this line, so the inner frames are lost from the rethrown exception.
				throw caught;
			}

			if (!hasNext)
			{
				// Stream ended cleanly — mark reachable as a single
				// success and return.
				_tracker.MarkReachable();
				// A stream that the consumer abandons before it reaches the end is never marked
				// reachable, not even when deltas did arrive.
				yield break;
			}

			// A null Current is dropped so that consumers never see a null delta, and the stream
			// keeps reading.
			if (delta is null)
			{
				// Skip empty deltas and keep reading.
				continue;
			}

			yield return delta;
		}
	}
}
