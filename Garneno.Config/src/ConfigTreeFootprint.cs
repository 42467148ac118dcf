namespace Garneno.Config;

/// <summary>Aggregated tree metrics for cost-budget and session accounting.</summary>
/// <param name="NodeCount">Every loaded config node.</param>
/// <param name="EstimatedBytes">
/// Physical proxy for the session store (spec §12.1). Uses tree payload, not PAN-OS
/// <c>maxsize</c> byte-count validation — see <see cref="ConfigMemoryEstimator"/>.
/// </param>
public readonly record struct ConfigTreeFootprint(int NodeCount, long EstimatedBytes);
