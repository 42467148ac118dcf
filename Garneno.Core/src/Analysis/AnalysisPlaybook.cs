using Garneno.Core.Models;

namespace Garneno.Core.Analysis;

/// <summary>
/// Type-specific analysis guidance for one log family: the prompt addendum the first pass
/// appends, the known issues, correlation hints, severity priors and follow-up questions.
/// Parsed from an embedded playbook asset, synthesized by the model, or flattened from an
/// <c>extends</c> chain.
/// </summary>
public sealed record AnalysisPlaybook(
    string Key,
    string DisplayName,
    IReadOnlyList<string> Aliases,
    string PromptAddendum,
    IReadOnlyList<string> KnownIssues,
    IReadOnlyList<string> CorrelationHints,
    IReadOnlyList<SeverityPrior> SeverityPriors,
    IReadOnlyList<string> SuggestedFollowUps,
    int Version,
    IReadOnlyList<CorrelationEdge>? CorrelatesWith = null,
    string? Extends = null)
{
    public IReadOnlyList<CorrelationEdge>? CorrelatesWith { get; init; } = CorrelatesWith ?? [];
}

/// <summary>A line pattern the playbook ranks at a fixed severity, or suppresses as noise.</summary>
public sealed record SeverityPrior(string Pattern, string Severity, bool SuppressAsNoise = false);

/// <summary>A declared link from one playbook's family to another's, on the named pivot fields.</summary>
public sealed record CorrelationEdge(string TargetKey, IReadOnlyList<string> Pivots, string Relationship, int Strength);

/// <summary>One directed link between two playbooks present in the same run.</summary>
public sealed record CorrelationLink(
    string FromKey,
    string FromDisplay,
    string ToKey,
    string ToDisplay,
    IReadOnlyList<string> Pivots,
    string Relationship);

/// <summary>The links picked for a run and the pivot fields they name, in rank order.</summary>
public sealed record CorrelationPlan(IReadOnlyList<CorrelationLink> Links, IReadOnlyList<string> SharedPivots);

/// <summary>What one first-pass (or dump / OS-event) analysis produced.</summary>
public sealed record FirstPassResult(
    IReadOnlyList<FindingCard> Cards,
    IReadOnlyList<string> Warnings,
    int InputTokens,
    int OutputTokens,
    string? SkipReason = null,
    IssueAlignment? Alignment = null);

/// <summary>How the analyzed events line up with the issue the user described.</summary>
public sealed record IssueAlignment(string Icon, string Headline, string Statement);

/// <summary>Which layer of the playbook resolver answered; lower values are asked first.</summary>
public enum PlaybookLayerKind
{
    LocalOverride,
    FirstPartySynced,
    BuiltInUpstream,
    EmbeddedStatic,
    Synthesized,
    AutoDerived,
}
