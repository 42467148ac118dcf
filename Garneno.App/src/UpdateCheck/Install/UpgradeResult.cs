namespace Garneno.App.UpdateCheck.Install;

/// <summary>
/// The outcome of one attempt to hand the release installer to the operating
/// system, carrying enough detail that the window can show the user what
/// happened.
/// </summary>
/// <remarks>
/// <see cref="Verification"/> is the signature check, when one was made.
/// <see cref="Sha256"/> is the observed hex digest, or empty when there was
/// none. <see cref="AssetFileName"/> is the installer's own file name.
/// </remarks>
public sealed record UpgradeResult(
    UpgradeStatus Status,
    string Headline,
    string Detail,
    SignatureVerification? Verification = null,
    string Sha256 = "",
    string AssetFileName = "")
{
    /// <summary>True when the installer was handed to the OS. The installer
    /// could still fail or be cancelled afterwards.</summary>
    public bool InstallerLaunched => Status == UpgradeStatus.Launched;
}
