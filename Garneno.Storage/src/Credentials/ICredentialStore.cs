namespace Garneno.Storage.Credentials;

/// <summary>
/// Named secrets (API keys, VBR passwords) kept out of the settings file. Names are the slots the
/// callers pass, such as an LLM key slot or <c>vbr:&lt;host&gt;:pass</c>.
/// </summary>
public interface ICredentialStore
{
    /// <summary>Which backend holds the secrets, for the Settings UI.</summary>
    string BackendName { get; }

    /// <summary>The stored value, or <see langword="null"/> when the name has none.</summary>
    string? GetSecret(string name);

    void SetSecret(string name, string value);

    /// <summary>Removing an absent name does nothing.</summary>
    void DeleteSecret(string name);
}
