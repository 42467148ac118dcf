namespace Garneno.Llm.ModelCatalog.OutOfBand;

/// <summary>Out-of-band catalog refresher service surface.</summary>
public interface IOutOfBandCatalogRefresher
{
    /// <summary>
    /// Returns the cycle's outcome, which includes skips and rejections.
    /// </summary>
    Task<OutOfBandRefreshOutcome> RefreshAsync(CancellationToken cancellationToken);

    /// <summary>Startup path: ingests the cached catalog.</summary>
    Task IngestCachedAsync(CancellationToken cancellationToken);
}
