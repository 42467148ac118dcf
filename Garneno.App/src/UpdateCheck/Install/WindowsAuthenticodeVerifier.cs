using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace Garneno.App.UpdateCheck.Install;

/// <summary>
/// Checks a downloaded installer's Authenticode signature with WinVerifyTrust (whole chain,
/// revocation of the chain included) and then that the signer is the expected publisher.
/// Elsewhere than Windows the verdict is <see cref="SignatureVerdict.PlatformUnsupported"/>.
/// </summary>
internal sealed partial class WindowsAuthenticodeVerifier : IInstallerSignatureVerifier
{
    private static readonly Guid GenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
    private const uint TrustENoSignature = 0x800B0100;
    private const uint TrustEBadDigest = 0x80096010;
    private const uint TrustESubjectNotTrusted = 0x800B0004;

    public SignatureVerification Verify(string filePath, string expectedSignerSubject)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);
        if (!OperatingSystem.IsWindows())
        {
            return SignatureVerification.Refused(SignatureVerdict.PlatformUnsupported, string.Empty,
                "Authenticode signatures can be checked on Windows only.");
        }

        uint status;
        try
        {
            status = WinVerify(filePath);
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            return SignatureVerification.Refused(SignatureVerdict.VerifierError, string.Empty, "WinVerifyTrust is unavailable: " + ex.Message);
        }

        if (status != 0)
        {
            var verdict = status switch
            {
                TrustENoSignature => SignatureVerdict.MissingSignature,
                TrustEBadDigest => SignatureVerdict.Tampered,
                TrustESubjectNotTrusted => SignatureVerdict.ChainUntrusted,
                _ => SignatureVerdict.ChainUntrusted,
            };
            return SignatureVerification.Refused(verdict, string.Empty,
                $"The installer's signature did not verify (WinVerifyTrust 0x{status:X8}).");
        }

        string signer;
        try
        {
            // The Authenticode signer certificate is read from the file itself; no loader replaces this call.
#pragma warning disable SYSLIB0057
            signer = X509Certificate.CreateFromSignedFile(filePath).Subject;
#pragma warning restore SYSLIB0057
        }
        catch (System.Security.Cryptography.CryptographicException ex)
        {
            return SignatureVerification.Refused(SignatureVerdict.VerifierError, string.Empty, "The signer certificate could not be read: " + ex.Message);
        }

        // The subject may carry more RDNs (O=, L=, C=); the CN must match the expected one.
        var expected = expectedSignerSubject.Trim();
        var matches = signer.Split(',', StringSplitOptions.TrimEntries)
            .Any(part => string.Equals(part, expected, StringComparison.OrdinalIgnoreCase));
        return matches
            ? SignatureVerification.Trusted(signer)
            : SignatureVerification.Refused(SignatureVerdict.PublisherMismatch, signer,
                $"The installer is signed by '{signer}', not by {expected}.");
    }

    private static uint WinVerify(string filePath)
    {
        var fileInfo = new WinTrustFileInfo
        {
            cbStruct = (uint)Marshal.SizeOf<WinTrustFileInfo>(),
            pcwszFilePath = Marshal.StringToCoTaskMemUni(filePath),
        };
        var filePtr = Marshal.AllocCoTaskMem(Marshal.SizeOf<WinTrustFileInfo>());
        try
        {
            Marshal.StructureToPtr(fileInfo, filePtr, false);
            var data = new WinTrustData
            {
                cbStruct = (uint)Marshal.SizeOf<WinTrustData>(),
                dwUIChoice = 2, // WTD_UI_NONE
                fdwRevocationChecks = 1, // WTD_REVOKE_WHOLECHAIN
                dwUnionChoice = 1, // WTD_CHOICE_FILE
                pFile = filePtr,
                dwStateAction = 0,
                dwProvFlags = 0x80, // WTD_REVOCATION_CHECK_CHAIN
            };
            var action = GenericVerifyV2;
            return WinVerifyTrust(new IntPtr(-1), ref action, ref data);
        }
        finally
        {
            Marshal.FreeCoTaskMem(fileInfo.pcwszFilePath);
            Marshal.FreeCoTaskMem(filePtr);
        }
    }

    [LibraryImport("wintrust.dll")]
    private static partial uint WinVerifyTrust(IntPtr hwnd, ref Guid pgActionID, ref WinTrustData pWVTData);

    [StructLayout(LayoutKind.Sequential)]
    private struct WinTrustFileInfo
    {
        public uint cbStruct;
        public IntPtr pcwszFilePath;
        public IntPtr hFile;
        public IntPtr pgKnownSubject;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct WinTrustData
    {
        public uint cbStruct;
        public IntPtr pPolicyCallbackData;
        public IntPtr pSIPClientData;
        public uint dwUIChoice;
        public uint fdwRevocationChecks;
        public uint dwUnionChoice;
        public IntPtr pFile;
        public uint dwStateAction;
        public IntPtr hWVTStateData;
        public IntPtr pwszURLReference;
        public uint dwProvFlags;
        public uint dwUIContext;
        public IntPtr pSignatureSettings;
    }
}
