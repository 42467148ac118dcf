using Garneno.Core.Models;
using Garneno.Llm;

namespace Garneno.Agent;

/// Lightweight event surface emitted by <see cref="AgentLoop"/> when the caller asks
/// (via the <c>onEvent</c> callback) for streaming progress. Consumers can switch
/// on the case to stream text tokens, show tool-use cards, etc. without reaching
/// into the underlying LLM stream type.
public abstract record AgentEvent;

/// Agent has finished — reason is one of <c>"done"</c>, <c>"max_turns"</c>, or the
/// same path-style string surfaced by <see cref="AgentRun.Reason"/>. Carries the
/// run's accumulated <see cref="TokenUsage"/> so a streaming consumer can persist
/// the cost without inspecting the final <see cref="AgentRun"/> the loop returns.
public sealed record AgentDone(string Reason, TokenUsage? Usage = null) : AgentEvent;

/// Agent observed a provider-side trimming step (e.g. an orphan tool_result was dropped).
/// Carries the <see cref="ContextTrimKinds"/> that fired so streaming consumers can
/// render "context trimmed".
public sealed record AgentContextTrimmed(ContextTrimKinds Kinds = default) : AgentEvent;

/// Agent produced a produce_artifact payload. Spec is fully parsed; kind selects which tab
/// switches and which ix_* block consumers populate.
public sealed record AgentArtifact(ArtifactSpec Spec) : AgentEvent;

/// Agent produced a build_chart spec — rendered as inline SVG on the assistant turn.
public sealed record AgentChart(ChartSpec Spec) : AgentEvent;

/// Agent has emitted provider-grounded web-search citations for the current turn.
/// Consumers can render citation chips or accumulate them as they arrive.
public sealed record AgentCitations(IReadOnlyList<WebSearchCitation> Citations) : AgentEvent;

/// Emitted on the stream when one assistant turn ends with an unclosed reasoning
/// block (<c>&lt;think&gt;</c> / <c>&lt;thinking&gt;</c> / <c>&lt;reasoning&gt;</c>).
/// Consumers treat this as a per-turn marker; others can ignore it.
public sealed record AgentReasoningBoundary : AgentEvent;

/// <summary>The LLM call of the turn failed; the kind decides what the chat tells the user.</summary>
public sealed record AgentError(LlmErrorKind Kind, string Message, string? Provider = null, TimeSpan? RetryAfter = null) : AgentEvent;
