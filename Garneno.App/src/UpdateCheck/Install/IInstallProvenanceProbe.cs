/*
 * Detects how the app was installed and returns an InstallProvenance value.
 */
namespace Garneno.App.UpdateCheck.Install;

public interface IInstallProvenanceProbe
{
    Task<InstallProvenance> DetectAsync(CancellationToken cancellationToken = default);
}
