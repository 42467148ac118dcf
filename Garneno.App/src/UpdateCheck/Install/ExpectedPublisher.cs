namespace Garneno.App.UpdateCheck.Install;

/// <summary>
/// The publisher identity this product's release installer is signed
/// under. This is a same-publisher-lineage check: re-signing under a
/// different certificate/publisher is a release-process change (update the
/// release installer and this constant together). This constant is the
/// single shell-side definition of that expected value.
/// </summary>
internal static class ExpectedPublisher
{
    /// <summary>
    /// Must match the installer's Authenticode signer subject exactly; it is passed to
    /// IInstallerSignatureVerifier.Verify.
    /// </summary>
    public const string SignerSubject = "CN=NordeRix Network Solutions LLC";
    public const string DisplayName = "NordeRix Network Solutions LLC";
}
