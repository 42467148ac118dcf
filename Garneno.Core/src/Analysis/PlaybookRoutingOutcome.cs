namespace Garneno.Core.Analysis;

/// <summary>How a source was routed to an analysis playbook.</summary>
public enum PlaybookRoutingOutcome
{
    Matched,
    Synthesized,
    NoSubtype,
    BelowThreshold,
    Unmatched,
    WorkflowOverride,
    FallbackGeneric,
}
