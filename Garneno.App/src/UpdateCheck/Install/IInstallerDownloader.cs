/*
 * Downloads an installer from a URL, with optional DownloadProgress reporting.
 */
namespace Garneno.App.UpdateCheck.Install;

internal interface IInstallerDownloader
{
    Task<DownloadedInstaller> DownloadAsync(string downloadUrl, IProgress<DownloadProgress>? progress, CancellationToken cancellationToken = default);
}
