using System.Security.Cryptography;
using System.Text;

namespace Garneno.App.Services;

/// <summary>Fingerprint of the key material, for <see cref="KeyValidationStamp.KeyFingerprint"/>.
/// A plain SHA-256 of the key text as uppercase hex.</summary>
internal static class KeyFingerprint
{
    public static string Compute(string apiKey)
    {
        ArgumentException.ThrowIfNullOrEmpty(apiKey);
        // The key is encoded as UTF-8 before hashing, so the same key text always gives the same
        // 64-character hex string.
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(apiKey));
        return Convert.ToHexString(bytes);
    }
}
