/*
 * Upgrade routes for an install. PackageManaged leads to UpgradeStatus.Refused.
 */
namespace Garneno.App.UpdateCheck.Install;

public enum UpgradeCapability
{
    SelfInstall,
    PackageManaged,
    DownloadAndReveal,
    Unavailable,
}
