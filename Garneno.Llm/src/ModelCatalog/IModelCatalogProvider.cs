namespace Garneno.Llm.ModelCatalog;

/// <summary>
/// A provider's live model listing (its models endpoint), which also proves an API key: an
/// authenticated listing means the key works. Failures map onto the <see cref="LlmException"/> family.
/// </summary>
public interface IModelCatalogProvider
{
    /// <summary>The provider name this adapter lists ("anthropic", "gemini", "openai-compatible"), the catalog key of its provider type.</summary>
    string ProviderId { get; }

    /// <summary>True when the list depends on a user-configured endpoint (base URL) rather than the provider.</summary>
    bool IsEndpointScoped { get; }

    /// <summary>Lists the models the key can use; <paramref name="baseUrl"/> only matters for an endpoint-scoped adapter.</summary>
    Task<IReadOnlyList<ModelEntry>> ListModelsAsync(string apiKey, string? baseUrl, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<ModelEntry>> ListModelsAsync(string apiKey, CancellationToken cancellationToken = default) =>
        ListModelsAsync(apiKey, null, cancellationToken);
}
