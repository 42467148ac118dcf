using Garneno.Core.Models;

namespace Garneno.Agent.Analysis;

/// <summary>
/// Output from report synthesis: an executive summary and the resulting
/// finding cards.
/// </summary>
/// <param name="ExecutiveSummary">Markdown executive summary for the report header.</param>
/// <param name="ResultingCards">Synthesised finding cards.</param>
public sealed record ReportSynthesisResult(
    string ExecutiveSummary,
    IReadOnlyList<FindingCard> ResultingCards);
