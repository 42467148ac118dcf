using Garneno.Core.Analysis;

namespace Garneno.Agent.Analysis;

/// <summary>Looks up analysis playbooks by detector label or by key.</summary>
public interface IAnalysisPlaybookRegistry
{
    IReadOnlyCollection<string> RegisteredKeys { get; }

    AnalysisPlaybook? GetByKey(string key);

    PlaybookResolution Resolve(string detectorLabel, double confidence, double confidenceThreshold = 0.80);
}

/// <summary>Asks its playbook layers in order and answers with the first match.</summary>
public interface IAnalysisPlaybookResolver
{
    IReadOnlyList<string> LayerNames { get; }

    LayeredPlaybookResolution Resolve(string detectorLabel, double confidence, double confidenceThreshold = 0.8);

    AnalysisPlaybook? GetByKey(string key);
}

/// <summary>One source of playbooks inside the layered resolver.</summary>
public interface IPlaybookLayer
{
    PlaybookLayerKind Kind { get; }

    PlaybookResolution Resolve(string normalizedLabel, double confidence, double confidenceThreshold);

    AnalysisPlaybook? GetByKey(string key);
}

/// <summary>The playbook a label resolved to (null when none did) and why.</summary>
public sealed record PlaybookResolution(AnalysisPlaybook? Playbook, string Reason, PlaybookLayerKind? ResolvedBy = null);

/// <summary>The layered resolver's answer, with the layer that gave it.</summary>
public sealed record LayeredPlaybookResolution(AnalysisPlaybook? Playbook, string Reason, PlaybookLayerKind? ResolvedBy = null);

/// <summary>One input of a playbook set: raw asset text, a prebuilt playbook, or a failure.</summary>
public sealed record PlaybookSetEntry(string Name, string? RawText = null, AnalysisPlaybook? Playbook = null, string? FailureReason = null);

public enum PlaybookSetEntryStatus
{
    Registered,
    Unusable,
    AliasCollision,
    SkippedCycle,
    SkippedBaseUnusable,
    SkippedMissingBase,
}

public enum PlaybookSetFailurePolicy
{
    Throw,
    RejectAll,
}
