namespace Garneno.Llm.ModelCatalog;

/// <summary>
/// Which provider may run which model. The first-class providers (Anthropic, Gemini) own the models
/// the catalog lists under them and their id families ("claude-", "gemini-"); the free-form
/// endpoint providers (OpenAiCompatible, HuggingFace) run whatever their endpoint serves, except a
/// first-class provider's model.
/// </summary>
public static class ModelOwnership
{
    private static readonly (string ProviderKey, string Prefix)[] FirstClassFamilies =
    [
        ("anthropic", "claude-"),
        ("gemini", "gemini-"),
    ];

    /// <summary>True for the endpoint-configured providers whose model ids are free text.</summary>
    public static bool IsFreeFormProvider(string? providerType) =>
        string.Equals(providerType, "OpenAiCompatible", StringComparison.OrdinalIgnoreCase)
        || string.Equals(providerType, "HuggingFace", StringComparison.OrdinalIgnoreCase);

    /// <summary>The catalog key of a provider type ("OpenAiCompatible" → "openai-compatible").</summary>
    public static string ProviderKey(string providerType) =>
        Models.ModelRegistry.NormalizeProviderKey(providerType);

    public static ModelOwnershipVerdict Classify(ModelCatalog? catalog, string providerType, string modelId)
    {
        ArgumentNullException.ThrowIfNull(providerType);
        ArgumentNullException.ThrowIfNull(modelId);
        var owner = FirstClassOwner(catalog, modelId);
        if (IsFreeFormProvider(providerType))
        {
            return owner is null ? ModelOwnershipVerdict.Owned : ModelOwnershipVerdict.Foreign;
        }

        var key = ProviderKey(providerType);
        if (owner is null)
        {
            return ModelOwnershipVerdict.Unknown;
        }
        return string.Equals(owner, key, StringComparison.Ordinal)
            ? ModelOwnershipVerdict.Owned
            : ModelOwnershipVerdict.Foreign;
    }

    /// <summary>True when Anthropic or Gemini owns the model.</summary>
    public static bool IsOwnedByFirstClassProvider(ModelCatalog? catalog, string modelId) =>
        FirstClassOwner(catalog, modelId ?? string.Empty) is not null;

    /// <summary>
    /// The per-purpose fallback chains with every link the provider does not own removed. Every
    /// purpose of <paramref name="chains"/> stays, possibly with an empty chain.
    /// </summary>
    public static IReadOnlyDictionary<string, IReadOnlyList<string>> FallbackChainsFor(
        ModelCatalog? catalog,
        string providerType,
        IReadOnlyDictionary<string, IReadOnlyList<string>> chains)
    {
        ArgumentNullException.ThrowIfNull(chains);
        var result = new Dictionary<string, IReadOnlyList<string>>(StringComparer.Ordinal);
        foreach (var (purpose, chain) in chains)
        {
            result[purpose] = chain
                .Where(link => !string.IsNullOrWhiteSpace(link)
                               && Classify(catalog, providerType, link) != ModelOwnershipVerdict.Foreign)
                .ToList();
        }
        return result;
    }

    private static string? FirstClassOwner(ModelCatalog? catalog, string modelId)
    {
        if (catalog is not null)
        {
            foreach (var (key, _) in FirstClassFamilies)
            {
                if (catalog.GetModel(key, modelId) is not null)
                {
                    return key;
                }
            }
        }
        var wire = ModelIdConventions.ToWireId(modelId);
        foreach (var (key, prefix) in FirstClassFamilies)
        {
            if (wire.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                return key;
            }
        }
        return null;
    }
}
