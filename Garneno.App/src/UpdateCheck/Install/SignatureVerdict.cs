/*
 * Authenticode verdicts from IInstallerSignatureVerifier. A VerifierError must not fall back to
 * hash-only trust.
 */
namespace Garneno.App.UpdateCheck.Install;

public enum SignatureVerdict
{
    Trusted,
    MissingSignature,
    PublisherMismatch,
    ChainUntrusted,
    Tampered,
    PlatformUnsupported,
    VerifierError,
}
