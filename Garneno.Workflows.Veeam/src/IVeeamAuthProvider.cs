namespace Garneno.Workflows.Veeam;

/// <summary>
/// Persisted per-VBR-host credentials, used for non-interactive SSH/SCP collection against a
/// Linux VBR appliance. Username plus DPAPI-protected secret only -- the secret NEVER leaves
/// the machine that encrypted it (DataProtection.DpapiHelpers.ProtectFromBase64/
/// UnprotectFromBase64 wrap the .NET Core managed ProtectedData.Protect/Unprotect, which is
/// DPAPI CryptProtectData/CryptUnprotectData). File ACLs alone are NOT the confidentiality
/// control: the on-disk credential file sits in the user's own AppData\Roaming and also
/// holds the host-key fingerprints, and Windows ACL inheritance would otherwise make those
/// readable by other local accounts. Confidentiality comes solely from DPAPI CurrentUser
/// scope (combined with the explicit ACL lockdown on the credential file itself).
/// </summary>
/// <remarks>Modeled on MacSysdiagnoseCollector.ISshAuthProvider.</remarks>
public interface IVeeamAuthProvider
{
    /// <summary>
    /// Returns null when no credential is stored for the host, so callers must handle a missing
    /// entry before SSH collection.
    /// </summary>
    Task<VeeamCredential?> GetCredentialAsync(string hostname, CancellationToken ct = default);
    /// <summary>
    /// The stored secret is DPAPI-protected under CurrentUser scope, so it can only be read back by
    /// the same user on this machine.
    /// </summary>
    Task StoreCredentialAsync(string hostname, VeeamCredential credential, CancellationToken ct = default);
}
