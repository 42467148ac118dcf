namespace Garneno.Llm.Pricing;

/// <summary>Per-model USD rates, looked up by wire model id.</summary>
public interface IModelPricingResolver
{
    /// <summary>When the price source was last updated.</summary>
    DateTimeOffset CatalogUpdatedUtc { get; }

    /// <summary>Where the prices come from, for display next to an estimate.</summary>
    string SourceLabel { get; }

    /// <summary>The highest input and output rates of the source, for pricing an unpriced model
    /// conservatively; null when the source has no prices.</summary>
    ConservativeCeilingRates? ConservativeCeilingRates { get; }

    /// <summary>The rates of one wire model id, or null when it has none.</summary>
    ModelRates? Resolve(string wireModelId);
}

/// <summary>USD per million tokens for one model.</summary>
public sealed record ModelRates(
    string WireModelId,
    decimal InputUsdPer1M,
    decimal OutputUsdPer1M,
    decimal CachedInputUsdPer1M,
    DateTimeOffset CatalogUpdatedUtc,
    string SourceLabel);

/// <summary>The highest input and output rates of a price source, taken each on its own.</summary>
public sealed record ConservativeCeilingRates(
    decimal MaxInputUsdPer1M,
    decimal MaxOutputUsdPer1M,
    DateTimeOffset CatalogUpdatedUtc,
    string SourceLabel);

/// <summary>Token counts to USD.</summary>
public static class CostEstimator
{
    /// <summary>
    /// USD for a call: uncached input, cache-read input and output, each at its per-million rate.
    /// <paramref name="inputTokens"/> does not include <paramref name="cachedInputTokens"/>.
    /// </summary>
    public static decimal EstimateUsd(long inputTokens, long outputTokens, long cachedInputTokens, ModelRates rates)
    {
        ArgumentNullException.ThrowIfNull(rates);
        return (inputTokens * rates.InputUsdPer1M
                + cachedInputTokens * rates.CachedInputUsdPer1M
                + outputTokens * rates.OutputUsdPer1M) / 1_000_000m;
    }

    /// <summary>USD per thousand server-side web searches.</summary>
    public const decimal WebSearchUsdPer1000 = 10m;

    /// <summary>USD for <paramref name="searches"/> web searches.</summary>
    public static decimal EstimateWebSearchUsd(long searches) => searches * WebSearchUsdPer1000 / 1000m;
}
