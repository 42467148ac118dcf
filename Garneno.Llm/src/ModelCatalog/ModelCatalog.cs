using Garneno.Llm.Models;

namespace Garneno.Llm.ModelCatalog;

/// <summary>
/// The static model catalog (<c>model_catalog.json</c>): the models each provider serves with their
/// prices and capabilities, and the default model and thinking budget per <see cref="LlmPurpose"/>.
/// Provider keys are lower-case ("anthropic", "gemini", "openai-compatible", "huggingface").
/// </summary>
public sealed record ModelCatalog
{
    public int SchemaVersion { get; init; } = 1;

    public DateTimeOffset UpdatedUtc { get; init; }

    public IReadOnlyDictionary<string, ProviderEntry> Providers { get; init; } =
        new Dictionary<string, ProviderEntry>(StringComparer.Ordinal);

    /// <summary>Per-purpose defaults keyed by <see cref="LlmPurpose"/> name.</summary>
    public IReadOnlyDictionary<string, PurposeDefault> PurposeDefaults { get; init; } =
        new Dictionary<string, PurposeDefault>(StringComparer.Ordinal);

    /// <summary>The catalog default for a purpose, or null when the catalog names none.</summary>
    public PurposeDefault? GetDefault(LlmPurpose purpose) =>
        PurposeDefaults.TryGetValue(purpose.ToString(), out var value) ? value : null;

    /// <summary>A provider's entry for a display or wire id, or null.</summary>
    public ModelEntry? GetModel(string providerKey, string modelId)
    {
        if (!Providers.TryGetValue(providerKey, out var provider))
        {
            return null;
        }
        return provider.Models.FirstOrDefault(m => string.Equals(m.Id, modelId, StringComparison.Ordinal))
            ?? provider.Models.FirstOrDefault(m => ModelIdConventions.WireIdEquals(m.Id, modelId));
    }
}

/// <summary>One provider's models in the catalog.</summary>
public sealed record ProviderEntry
{
    public string DisplayName { get; init; } = string.Empty;

    public IReadOnlyList<ModelEntry> Models { get; init; } = [];
}

/// <summary>The catalog's default model (and thinking budget) for one purpose.</summary>
public sealed record PurposeDefault(string ModelId, int ThinkingBudgetTokens = 0);

/// <summary>
/// One model: ids, prices per million tokens and capabilities. Unset capabilities (null) mean the
/// source does not say; the registry fills conservative values.
/// </summary>
public sealed record ModelEntry
{
    public string Id { get; init; } = string.Empty;
    public string DisplayName { get; init; } = string.Empty;
    public decimal? InputPricePer1M { get; init; }
    public decimal? OutputPricePer1M { get; init; }
    public int ContextWindowTokens { get; init; }
    public int MaxOutputTokens { get; init; }
    public bool SupportsExtendedThinking { get; init; }
    public ThinkingMode? ThinkingMode { get; init; }
    public int? MaxThinkingBudgetTokens { get; init; }
    public int? DefaultThinkingBudgetTokens { get; init; }
    public IReadOnlyList<string>? SupportedEffortLevels { get; init; }
    public bool? SupportsToolUse { get; init; }
    public bool? SupportsVision { get; init; }
    public bool? SupportsSamplingParams { get; init; }
    public bool? StructuredOutputs { get; init; }
    public string Tier { get; init; } = "unknown";
    public bool? Deprecated { get; init; }
    public DateTimeOffset? RetiresUtc { get; init; }
    public int? CacheMinTokens { get; init; }

    /// <summary>A catalog row that stands for a model not yet released or listed.</summary>
    public bool IsPlaceholder { get; init; }

    /// <summary>The thinking mode, falling back on <see cref="SupportsExtendedThinking"/>.</summary>
    public ThinkingMode EffectiveThinkingMode =>
        ThinkingMode ?? (SupportsExtendedThinking ? Models.ThinkingMode.Optional : Models.ThinkingMode.Off);

    public override string ToString() => string.IsNullOrEmpty(DisplayName) ? Id : DisplayName;
}
