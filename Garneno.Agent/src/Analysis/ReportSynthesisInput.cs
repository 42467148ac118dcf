using Garneno.Core.Analysis;
using Garneno.Core.Models;

namespace Garneno.Agent.Analysis;

/// <summary>
/// Input bundle for report synthesis.
/// </summary>
/// <param name="Objective">User's high-level goal for this investigation session.</param>
/// <param name="Alignment">Structured gap analysis for the investigation.</param>
/// <param name="Cards">Canonical finding cards from the investigation session.</param>
/// <param name="Transcript">Ordered conversation transcript for session context.</param>
public sealed record ReportSynthesisInput(
    string Objective,
    IssueAlignment Alignment,
    IReadOnlyList<FindingCard> Cards,
    IReadOnlyList<ChatTranscriptEntry> Transcript);
