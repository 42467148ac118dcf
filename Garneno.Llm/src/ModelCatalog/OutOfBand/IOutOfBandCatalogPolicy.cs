namespace Garneno.Llm.ModelCatalog.OutOfBand;

/// <summary>
/// Seam so the out-of-band refresher stays independent of the host's policy surface.
/// </summary>
public interface IOutOfBandCatalogPolicy
{
    /// <summary>True when the current product settings allow out-of-band catalog traffic at all.</summary>
    bool IsFetchAllowed();
}
