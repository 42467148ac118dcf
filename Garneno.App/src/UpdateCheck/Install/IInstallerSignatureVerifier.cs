namespace Garneno.App.UpdateCheck.Install;

/// <summary>
/// Verifies an ALREADY-DOWNLOADED installer's own Authenticode signature —
/// the asset's own embedded `.exe` digital signature, independent of the
/// manifest.json's own (separately verified) detached Ed25519 signature
/// and independent of any hash recorded in the manifest. Behind an
/// interface so unit tests can drive each verdict path without a real,
/// trusted, publicly-signed installer.
/// </summary>
internal interface IInstallerSignatureVerifier
{
    /// <param name="filePath">The downloaded installer's own local path
    /// (already hash-checked against the manifest by the caller).</param>
    /// <param name="expectedSignerSubject">The exact signer subject this
    /// product's release process has always used. A FAILED probe
    /// (<see cref="SignatureVerdict.VerifierError"/>) never degrades to
    /// hash-only trust — the caller must fail closed.</param>
    SignatureVerification Verify(string filePath, string expectedSignerSubject);
}
