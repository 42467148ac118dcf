/*
 * Upgrading takes two steps. PrepareAsync builds an UpgradePlan from a download URL, and
 * ExecuteAsync then carries out that plan between two version strings, optionally reporting
 * download progress.
 */
namespace Garneno.App.UpdateCheck.Install;

public interface IUpgradeService
{
    Task<UpgradePlan> PrepareAsync(string downloadUrl, CancellationToken cancellationToken = default);

    Task<UpgradeResult> ExecuteAsync(
        UpgradePlan plan,
        string fromVersion,
        string toVersion,
        IProgress<DownloadProgress>? progress = null,
        CancellationToken cancellationToken = default);
}
