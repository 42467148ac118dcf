using Garneno.Core.Analysis;
using Garneno.Core.Models;
using Garneno.Llm;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Garneno.Agent.Analysis;

/// <summary>
/// The input to a summary pass: the digest that ran, the linked
/// sources, the cards, the issue alignment, and the user's stated
/// objective + the trigger pass.
/// Held in a value type so the generator method signature stays
/// short and so callers can build it incrementally.
/// </summary>
public sealed record FindingsSummaryInput(
    SessionDigest Digest,
    IReadOnlyList<DigestSourceInfo> Sources,
    IReadOnlyList<FindingCard> Cards,
    IssueAlignment Alignment,
    string? Objective,
    string TriggerPass);

/// <summary>
/// Result of a summary pass attempt: the produced summary (or a typed
/// skip reason, when the gate or the LLM declined to produce one)
/// and token usage.
/// </summary>
public sealed record FindingsSummaryOutcome(
    FindingsSummary? Summary,
    string? SkipReason,
    int InputTokens,
    int OutputTokens);
