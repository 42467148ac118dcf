namespace Garneno.Core.Analysis;

/// <summary>
/// Which playbooks shaped an analysis: the dominant one (its key, name, the layer that supplied it
/// and its version), every contributing playbook by name with the dominant first, and the
/// cross-source correlation plan.
/// </summary>
public sealed record AnalysisProvenance(
    string DominantPlaybookKey,
    string DominantDisplayName,
    PlaybookLayerKind? ResolvedBy,
    IReadOnlyList<string> ContributingPlaybooks,
    CorrelationPlan? CorrelationPlan,
    int? DominantPlaybookVersion);
