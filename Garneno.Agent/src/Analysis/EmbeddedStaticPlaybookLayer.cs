/*
 * Adapts an analysis playbook registry to the playbook layer interface, identifying itself as the
 * embedded static layer and forwarding both label resolution and key lookup to the registry after
 * checking the arguments.
 */
using Garneno.Core.Analysis;

namespace Garneno.Agent.Analysis;

/// <summary>
/// Embedded static playbook layer that delegates to the analysis playbook registry.
/// </summary>
public sealed class EmbeddedStaticPlaybookLayer : IPlaybookLayer
{
    private readonly IAnalysisPlaybookRegistry _registry;

    public EmbeddedStaticPlaybookLayer(IAnalysisPlaybookRegistry registry)
    {
        ArgumentNullException.ThrowIfNull(registry);
        _registry = registry;
    }

    public PlaybookLayerKind Kind => PlaybookLayerKind.EmbeddedStatic;

    public PlaybookResolution Resolve(string normalizedLabel, double confidence, double confidenceThreshold)
    {
        ArgumentNullException.ThrowIfNull(normalizedLabel);
        // Confidence and threshold are passed to the registry unchanged.
        return _registry.Resolve(normalizedLabel, confidence, confidenceThreshold);
    }

    public AnalysisPlaybook? GetByKey(string key)
    {
        // Null, empty or whitespace keys throw here instead of reaching the registry.
        ArgumentException.ThrowIfNullOrWhiteSpace(key);
        return _registry.GetByKey(key);
    }
}
