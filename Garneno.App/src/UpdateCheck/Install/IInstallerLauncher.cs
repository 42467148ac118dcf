/*
 * Launches a verified installer, optionally with elevation, and returns a launch result.
 */
namespace Garneno.App.UpdateCheck.Install;

internal interface IInstallerLauncher
{
    InstallerLaunchResult Launch(VerifiedInstaller installer, bool requiresElevation);
}
