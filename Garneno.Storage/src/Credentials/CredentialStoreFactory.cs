using Garneno.Storage.Secrets;

namespace Garneno.Storage.Credentials;

/// <summary>Creates the credential store for this machine.</summary>
public static class CredentialStoreFactory
{
    /// <summary>
    /// The store for one edition's namespace. <paramref name="keyPrefix"/> is prepended to every
    /// name, and names the roaming folder the secrets file lives in ("GarnenoForVeeam:" keeps them in
    /// <c>GarnenoForVeeam/credentials.json</c>); the default is the base edition's namespace.
    /// </summary>
    public static ICredentialStore Create(string keyPrefix = "Garneno:")
    {
        var roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create);
        return new SecretStore(Path.Combine(roaming, keyPrefix.TrimEnd(':'), "credentials.json"), keyPrefix);
    }
}
