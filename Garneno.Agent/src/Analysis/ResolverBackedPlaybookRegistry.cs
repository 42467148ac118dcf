using Garneno.Core.Analysis;

namespace Garneno.Agent.Analysis;

/// <summary>
/// Agent-side compatibility adapter that routes resolve-by-key and resolve-by-detector-label calls
/// through the layered playbook resolver while preserving the
/// <see cref="IAnalysisPlaybookRegistry"/> contract. The registered keys are taken from the
/// embedded registry.
/// </summary>
public sealed class ResolverBackedPlaybookRegistry : IAnalysisPlaybookRegistry
{
    private readonly LayeredPlaybookResolver _resolver;
    private readonly IAnalysisPlaybookRegistry _embedded;

    public ResolverBackedPlaybookRegistry(LayeredPlaybookResolver resolver, IAnalysisPlaybookRegistry embedded)
    {
        ArgumentNullException.ThrowIfNull(resolver);
        ArgumentNullException.ThrowIfNull(embedded);
        _resolver = resolver;
        _embedded = embedded;
    }

    /// <summary>
    /// Keys come from the embedded registry only, so keys known solely to other resolver layers are
    /// not listed here.
    /// </summary>
    public IReadOnlyCollection<string> RegisteredKeys => _embedded.RegisteredKeys;

    public AnalysisPlaybook GetByKey(string key)
    {
        // Blank keys are rejected here before reaching the resolver, matching the registry
        // contract.
        ArgumentException.ThrowIfNullOrWhiteSpace(key);
        return _resolver.GetByKey(key);
    }

    public PlaybookResolution Resolve(string detectorLabel, double confidence, double confidenceThreshold = 0.80)
    {
        ArgumentNullException.ThrowIfNull(detectorLabel);
        // The resolver's richer result is projected onto the registry's PlaybookResolution,
        // carrying the playbook, reason and resolving layer unchanged.
        var layered = _resolver.Resolve(detectorLabel, confidence, confidenceThreshold);
        return new PlaybookResolution(layered.Playbook, layered.Reason, layered.ResolvedBy);
    }
}
