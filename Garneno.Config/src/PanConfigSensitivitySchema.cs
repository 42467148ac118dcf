namespace Garneno.Config;

/// <summary>
/// Classifies a config element by its name (and, for a bare <c>key</c>, its parent's name): secret
/// material such as password hashes, pre-shared keys, auth keys and private keys is
/// <see cref="ConfigNodeSensitivity.Secret"/>; device and certificate identities are
/// <see cref="ConfigNodeSensitivity.Identity"/>; everything else is structural.
/// </summary>
public static class PanConfigSensitivitySchema
{
    private static readonly HashSet<string> SecretNames = new(StringComparer.Ordinal)
    {
        "phash", "password", "passwd", "passphrase", "secret", "shared-secret", "authkey",
        "enable_password", "private-key", "api-key", "auth-password", "priv-password",
        "bind-password", "community",
    };

    /// <summary>Parents whose <c>key</c> child holds key material rather than a key name.</summary>
    private static readonly HashSet<string> SecretKeyParents = new(StringComparer.Ordinal)
    {
        "pre-shared-key", "authentication", "auth", "md5", "local-key", "remote-key",
    };

    private static readonly HashSet<string> IdentityNames = new(StringComparer.Ordinal)
    {
        "hostname", "domain", "common-name", "subject", "issuer", "serial-number", "email",
    };

    public static ConfigNodeSensitivity Classify(ConfigNode node)
    {
        ArgumentNullException.ThrowIfNull(node);

        if (SecretNames.Contains(node.Name))
        {
            return ConfigNodeSensitivity.Secret;
        }

        if (node.Name == "key"
            && node.Path.Parent is { IsRoot: false } parent
            && SecretKeyParents.Contains(parent.Last.Name))
        {
            return ConfigNodeSensitivity.Secret;
        }

        return IdentityNames.Contains(node.Name)
            ? ConfigNodeSensitivity.Identity
            : ConfigNodeSensitivity.Structural;
    }
}
