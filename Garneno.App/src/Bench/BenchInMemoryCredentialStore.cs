using System.Collections.Concurrent;
using Garneno.Storage.Credentials;

namespace Garneno.App.Bench;

/// <summary>
/// Non-DPAPI <see cref="ICredentialStore"/> for headless bench runs: the
/// production protected store must not be touched. <see cref="CreateSeeded"/>
/// populates every LLM key slot with a dummy value so the LLM transport factory
/// resolves clients without DPAPI or real keys.
/// </summary>
internal sealed class BenchInMemoryCredentialStore : ICredentialStore
{
    /// <summary>Non-secret dummy materialised into every <see cref="Garneno.App.Services.LlmKeySlots.All"/> slot.</summary>
    internal const string DummyKeyValue = "bench-dummy-key";

    /// <summary>
    /// Ordinal keys make slot names case-sensitive with no culture rules.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _secrets = new(StringComparer.Ordinal);

    /// <inheritdoc />
    public string BackendName => "bench-memory";

    /// <summary>Factory for a headless run: all LLM key slots resolve to an inert dummy key.</summary>
    public static BenchInMemoryCredentialStore CreateSeeded()
    {
        var store = new BenchInMemoryCredentialStore();
        // Runs through SetSecret, so a blank slot name in LlmKeySlots.All makes this factory
        // throw.
        foreach (var slot in Garneno.App.Services.LlmKeySlots.All)
        {
            store.SetSecret(slot, DummyKeyValue);
        }

        return store;
    }

    /// <inheritdoc />
    public void SetSecret(string name, string value)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        ArgumentNullException.ThrowIfNull(value);
        // Overwrites any existing value for the name; the last write wins.
        _secrets[name] = value;
    }

    /// <inheritdoc />
    public string? GetSecret(string name)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        // Returns null for an unknown name rather than throwing.
        return _secrets.TryGetValue(name, out var value) ? value : null;
    }

    /// <inheritdoc />
    public void DeleteSecret(string name)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        // Removing an absent name is a no-op.
        _secrets.TryRemove(name, out _);
    }
}
