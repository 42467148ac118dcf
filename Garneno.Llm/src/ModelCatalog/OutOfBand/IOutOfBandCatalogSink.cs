namespace Garneno.Llm.ModelCatalog.OutOfBand;

/// <summary>
/// Out-of-band feed seam into the registry. Deliberately NOT in the public
/// <see cref="Garneno.Llm.Models.IModelRegistry"/>.
/// </summary>
public interface IOutOfBandCatalogSink
{
    /// <summary>
    /// catalogDateUtc travels beside the catalog; the registry's IngestOutOfBandCatalog takes no
    /// date.
    /// </summary>
    void Ingest(ModelCatalog catalog, DateTimeOffset catalogDateUtc);
}
