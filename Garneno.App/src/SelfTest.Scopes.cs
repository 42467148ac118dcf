using System.Globalization;
using Garneno.App.Services;
using Garneno.Llm;
using Garneno.Privacy;
using Garneno.Privacy.Generators;
using Garneno.Storage.Credentials;
using Garneno.Storage.Settings;

namespace Garneno.App;

/// <summary>
/// Scopes the LLM phases open on the production stores (a key slot, the persisted provider
/// type), each put back as it was when the scope closes, and the small helpers those phases call.
/// </summary>
public static partial class SelfTest
{
    /// <summary>Holds <paramref name="value"/> in a credential slot (null empties it) until disposed.</summary>
    private sealed class ScopedCredentialSlot : IDisposable
    {
        private readonly ICredentialStore _store;
        private readonly string _slot;
        private readonly string? _previous;

        public ScopedCredentialSlot(ICredentialStore store, string slot, string? value)
        {
            _store = store;
            _slot = slot;
            _previous = store.GetSecret(slot);
            Put(value);
        }

        private void Put(string? value)
        {
            if (value is null) _store.DeleteSecret(_slot);
            else _store.SetSecret(_slot, value);
        }

        public void Dispose() => Put(_previous);
    }

    /// <summary>The Anthropic key slot seeded with the harness key for one phase.</summary>
    private sealed class ScopedAnthropicKeySeed(ICredentialStore store, string apiKey)
        : IDisposable
    {
        private readonly ScopedCredentialSlot _slot = new(store, LlmKeySlots.ForProvider("Anthropic"), apiKey);

        public void Dispose() => _slot.Dispose();
    }

    /// <summary>The persisted LLM provider type switched for one scope.</summary>
    private sealed class ScopedProviderTypeSwap : IAsyncDisposable
    {
        private readonly ISettingsStore _settings;
        private readonly string _previous;

        private ScopedProviderTypeSwap(ISettingsStore settings, string previous)
        {
            _settings = settings;
            _previous = previous;
        }

        public static async Task<ScopedProviderTypeSwap> CreateAsync(ISettingsStore settings, string providerType)
        {
            var previous = (await settings.LoadAsync().ConfigureAwait(false)).LlmProviderType;
            await settings.UpdateAsync(s => s with { LlmProviderType = providerType }).ConfigureAwait(false);
            return new ScopedProviderTypeSwap(settings, previous);
        }

        public async ValueTask DisposeAsync() =>
            await _settings.UpdateAsync(s => s with { LlmProviderType = _previous }).ConfigureAwait(false);
    }

    /// <summary>Reports on the calling thread, so the last value is set when the awaited call returns.</summary>
    private sealed class SynchronousProgress<T>(Action<T> handler) : IProgress<T>
    {
        public void Report(T value) => handler(value);
    }

    /// <summary>One tiny live completion through the held facade; throws when the reply lacks the marker.</summary>
    private static async Task<string> SmokeHeldFacadeAsync(ILLMProvider facade, string leg)
    {
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(IsCI ? 30 : 60));
        var response = await facade.CompleteAsync(null, [ChatMessage.User("Reply with exactly: SELFTEST_OK")], null, 32, null, cts.Token).ConfigureAwait(false);
        if (!response.Content.Contains("SELFTEST_OK", StringComparison.Ordinal))
            throw new InvalidOperationException(string.Create(CultureInfo.InvariantCulture, $"{leg}: the held facade answered without the marker."));
        return string.Create(CultureInfo.InvariantCulture, $"{leg} live call ok ({response.Usage.OutputTokens} output tokens)");
    }

    private static readonly IGenerator[] FictionGenerators =
        [new Ipv4Generator(), new Ipv6Generator(), new FqdnGenerator(), new HostnameGenerator()];

    /// <summary>True when a generated fake lies in a range the generators reserve for fiction.</summary>
    private static bool IsReservedFake(string fake) => FictionGenerators.Any(g => g.IsReservedForFiction(fake));
}
