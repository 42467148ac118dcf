namespace Garneno.App.UpdateCheck.Install;

/// <summary>
/// What <see cref="IInstallerLauncher.Launch"/> did: started the installer, or not and why;
/// <see cref="ElevationDeclined"/> marks a user who said no to the elevation prompt.
/// </summary>
internal sealed class InstallerLaunchResult(bool launched, string detail, bool elevationDeclined)
{
    public bool Launched { get; } = launched;

    public string Detail { get; } = detail;

    public bool ElevationDeclined { get; } = elevationDeclined;
}
