using System.ComponentModel;
using System.Diagnostics;

namespace Garneno.App.UpdateCheck.Install;

/// <summary>
/// Starts a verified Inno Setup installer unattended; a machine-wide install asks for elevation
/// through the shell. Installers run on Windows only.
/// </summary>
internal sealed class InnoSetupInstallerLauncher : IInstallerLauncher
{
    /// <summary>Win32 ERROR_CANCELLED: the user answered no to the elevation prompt.</summary>
    private const int ErrorCancelled = 1223;

    public InstallerLaunchResult Launch(VerifiedInstaller installer, bool requiresElevation)
    {
        ArgumentNullException.ThrowIfNull(installer);
        if (!OperatingSystem.IsWindows())
        {
            return new InstallerLaunchResult(launched: false,
                detail: "The installer runs on Windows only; it was downloaded to " + installer.Artifact.FilePath + ".",
                elevationDeclined: false);
        }

        var psi = new ProcessStartInfo(installer.Artifact.FilePath)
        {
            UseShellExecute = true,
            Arguments = "/SILENT /SUPPRESSMSGBOXES /NORESTART /CLOSEAPPLICATIONS",
        };
        if (requiresElevation) psi.Verb = "runas";
        try
        {
            using var process = Process.Start(psi);
            return process is null
                ? new InstallerLaunchResult(launched: false, detail: "Windows did not start the installer.", elevationDeclined: false)
                : new InstallerLaunchResult(launched: true, detail: "Installer " + installer.Artifact.FileName + " started.", elevationDeclined: false);
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == ErrorCancelled)
        {
            return new InstallerLaunchResult(launched: false,
                detail: "The administrator prompt was declined, so nothing was installed.", elevationDeclined: true);
        }
    }
}
