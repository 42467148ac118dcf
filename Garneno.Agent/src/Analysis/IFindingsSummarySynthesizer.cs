namespace Garneno.Agent.Analysis;

/// <summary>Writes the session-level findings summary.</summary>
public interface IFindingsSummarySynthesizer
{
    Task<FindingsSummaryOutcome> SynthesizeAsync(FindingsSummaryInput input, CancellationToken ct);
}
