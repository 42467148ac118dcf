namespace Garneno.Workflows.Veeam;

public interface IVeeamFleetService
{
    /// <summary>
    /// Progress messages go through progressCallback, and collected files are staged under tempDirectory.
    /// </summary>
    Task<IReadOnlyList<CollectedVeeamLog>> CollectAsync(
        string vbrHostname,
        VeeamLogCollectionOptions options,
        string tempDirectory,
        Action<string> progressCallback,
        CancellationToken ct = default);
}
