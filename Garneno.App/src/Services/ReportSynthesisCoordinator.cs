namespace Garneno.App.Services;

using Garneno.Agent.Analysis;
using Garneno.Core.Models;
using Garneno.Llm;

/// <summary>
/// Coordinates the report export's one-shot analyst synthesis (<see cref="IReportSynthesizer"/>) with its
/// always-available curated-findings fallback: every decision, catch, and composition is a pure function
/// over its inputs — the actual awaited call is the only thing the view-model owns — so the GUI
/// report-export flow's resilience is unit-testable without constructing the view-model.
///
/// Governance the coordinator guarantees: a synthesizer failure NEVER throws into the export flow — it
/// degrades to the curated Findings plan with operator-visible copy; a user-armed cancellation yields an
/// outcome with neither a result nor a warning (cancellation never reads as "synthesizer down").
/// </summary>
public static class ReportSynthesisCoordinator
{
    /// <summary>
    /// Whether the expensive synthesis call should run at all: the operator opted Exec. Summary in, AI
    /// is available, and the operator consented to the extra call.
    /// </summary>
    /// <param name="executiveSummaryIncluded">The operator's "Exec. Summary" checkbox state.</param>
    /// <param name="aiAvailable">Whether a working model connection is available.</param>
    /// <param name="userOptedIn">The operator's explicit consent to the extra call.</param>
    public static bool ShouldSynthesize(bool executiveSummaryIncluded, bool aiAvailable, bool userOptedIn)
        => executiveSummaryIncluded && aiAvailable && userOptedIn;

    /// <summary>
    /// Awaits the synthesizer, translating its failure modes into the flow's fallback contract.
    /// </summary>
    public static async Task<ReportSynthesisOutcome> RunAsync(IReportSynthesizer synthesizer, ReportSynthesisInput input, CancellationToken cancellationToken)
    {
        // Bad arguments throw here, outside the try, so a programming error is never turned into a
        // fallback warning.
        ArgumentNullException.ThrowIfNull(synthesizer);
        ArgumentNullException.ThrowIfNull(input);

        try
        {
            return new ReportSynthesisOutcome(
                await synthesizer.SynthesizeAsync(input, cancellationToken).ConfigureAwait(false),
                FailureWarning: null);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            return new ReportSynthesisOutcome(Result: null, FailureWarning: null);
        }
        catch (LlmException ex)
        {
            return new ReportSynthesisOutcome(
                Result: null,
                FailureWarning:
                    "AI synthesis for the report failed (" + ex.Message +
                    ") — the report was exported without the synthesized executive summary and Resulting Findings.");
        }
    }

    /// <summary>
    /// Composes the export plan's report-facing values over the curated defaults: the synthesized prose
    /// and card list when the call succeeded, else the curated fallbacks — and the operator's
    /// Exec. Summary text wins over the synthesized prose in either case. When Exec. Summary isn't
    /// included the synthesized prose never appears.
    /// </summary>
    public static (string? ExecutiveSummary, IReadOnlyList<FindingCard>?) Compose(ReportSynthesisOutcome outcome, string? operatorSummary, bool executiveSummaryIncluded)
    {
        // An empty synthesized card list counts as no cards, so the curated findings stay in place
        // rather than being replaced by nothing.
        var cards = outcome?.Result?.ResultingCards is { Count: > 0 } synthesized
            ? synthesized
            : null;
        // The operator's text wins even when it is empty, because only null falls through to the
        // synthesized prose. When the summary is excluded, null is returned regardless of the
        // outcome.
        var summary = executiveSummaryIncluded
            ? operatorSummary ?? outcome?.Result?.ExecutiveSummary
            : null;
        return (summary, cards);
    }
}
