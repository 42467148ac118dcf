namespace Garneno.App.UpdateCheck.Install;

/// <summary>
/// One attempt at establishing that a downloaded installer is genuine.
/// </summary>
public sealed record SignatureVerification(
    SignatureVerdict Verdict,
    string SignerSubject,
    string Detail)
{
    /// <summary>The one happy-path value.</summary>
    public bool IsTrusted => Verdict == SignatureVerdict.Trusted;

    /// <summary>A trusted verification for
    /// <paramref name="signerSubject"/>.</summary>
    public static SignatureVerification Trusted(string signerSubject) =>
        new(
            SignatureVerdict.Trusted,
            signerSubject ?? string.Empty,
            $"Signature valid and signed by {signerSubject ?? string.Empty}.");

    /// <summary>A refusal, carrying the verdict that caused it.</summary>
    public static SignatureVerification Refused(
        SignatureVerdict verdict, string signerSubject, string detail)
    {
        // Trusted() is the only way to produce a Trusted verdict, so every trusted verification
        // goes through the path that writes the signer into the detail.
        if (verdict == SignatureVerdict.Trusted)
        {
            throw new ArgumentOutOfRangeException(nameof(verdict),
                "Refused() cannot mint a Trusted verification — use Trusted() so the happy path has exactly one origin.");
        }

        // A refusal must say why: a null, empty or whitespace detail throws rather than leaving
        // the user with a blank reason.
        ArgumentException.ThrowIfNullOrWhiteSpace(detail);
        return new SignatureVerification(verdict, signerSubject ?? string.Empty, detail);
    }
}
