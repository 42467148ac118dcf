using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Garneno.Storage.Credentials;

namespace Garneno.Storage.Secrets;

/// <summary>
/// File-backed <see cref="ICredentialStore"/>: a JSON map of prefixed names to values. On Windows
/// each value is DPAPI-protected for the current user; elsewhere the file is created readable and
/// writable by its owner only.
/// </summary>
public sealed class SecretStore : ICredentialStore
{
    /// <summary>Serialises read-modify-write across every instance in the process (stores of two prefixes may share a file).</summary>
    private static readonly Lock FileGate = new();

    private readonly string _keyPrefix;

    public SecretStore(string filePath, string keyPrefix)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);
        ArgumentNullException.ThrowIfNull(keyPrefix);
        FilePath = filePath;
        _keyPrefix = keyPrefix;
    }

    public string FilePath { get; }

    public string BackendName => OperatingSystem.IsWindows() ? "Windows DPAPI (current user)" : "File (owner-only)";

    public string? GetSecret(string name)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        lock (FileGate)
        {
            return ReadAll().TryGetValue(_keyPrefix + name, out var stored) ? Unprotect(stored) : null;
        }
    }

    public void SetSecret(string name, string value)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        ArgumentNullException.ThrowIfNull(value);
        lock (FileGate)
        {
            var all = ReadAll();
            all[_keyPrefix + name] = Protect(value);
            WriteAll(all);
        }
    }

    public void DeleteSecret(string name)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        lock (FileGate)
        {
            var all = ReadAll();
            if (all.Remove(_keyPrefix + name))
            {
                WriteAll(all);
            }
        }
    }

    private Dictionary<string, string> ReadAll()
    {
        if (!File.Exists(FilePath))
        {
            return new Dictionary<string, string>(StringComparer.Ordinal);
        }

        var map = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(FilePath));
        return new Dictionary<string, string>(map ?? [], StringComparer.Ordinal);
    }

    /// <summary>Writes a temp file beside the target (owner-only from creation) and moves it over, so readers never see a partial file.</summary>
    private void WriteAll(Dictionary<string, string> all)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(FilePath))!);
        var tempPath = FilePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        var options = new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write };
        if (!OperatingSystem.IsWindows())
        {
            options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
        }

        try
        {
            using (var stream = new FileStream(tempPath, options))
            {
                JsonSerializer.Serialize(stream, all);
            }

            File.Move(tempPath, FilePath, overwrite: true);
        }
        catch
        {
            File.Delete(tempPath);
            throw;
        }
    }

    private static string Protect(string value) => OperatingSystem.IsWindows()
        ? Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(value), null, DataProtectionScope.CurrentUser))
        : value;

    private static string Unprotect(string stored) => OperatingSystem.IsWindows()
        ? Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(stored), null, DataProtectionScope.CurrentUser))
        : stored;
}
