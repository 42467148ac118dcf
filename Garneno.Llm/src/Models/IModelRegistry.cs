using Garneno.Llm.ModelCatalog;

namespace Garneno.Llm.Models;

public interface IModelRegistry
{
    /// <summary>
    /// Changed carries no event data, so handlers must query ModelsFor or Find again.
    /// </summary>
    event EventHandler? Changed;

    IReadOnlyList<RegisteredModel> ModelsFor(string providerId);
    /// <summary>
    /// Matches either a display or a wire id and returns null when nothing matches.
    /// </summary>
    RegisteredModel? Find(string providerId, string displayOrWireId);
    Task RefreshFromCacheAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Add models a provider reported via its enumeration endpoint.
    /// </summary>
    void IngestEnumeration(string providerId, IReadOnlyList<ModelEntry> models);

    /// <summary>Feed an out-of-band catalog into the registry (see <see cref="ModelCatalog.OutOfBand.IOutOfBandCatalogSink"/>).</summary>
    void IngestOutOfBandCatalog(ModelCatalog.ModelCatalog catalog);

    /// <summary>
    /// Add the user's model entries for a provider.
    /// </summary>
    void IngestUserOverrides(string providerId, IReadOnlyList<ModelEntry> models);
}
