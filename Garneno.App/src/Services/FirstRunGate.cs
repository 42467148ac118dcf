using Garneno.Llm;
using Garneno.Storage.Credentials;
using Garneno.Storage.Settings;

namespace Garneno.App.Services;

/// <summary>
/// Sequence gate for the deferred first-run setup prompt. The first-run dialog must run only after
/// the main workspace is open and visible, and it should fire at most once per app session. Those
/// rules are pure (no Avalonia, no I/O beyond a credential read), so they live here where they can
/// be exercised without a UI host.
/// </summary>
public sealed class FirstRunGate
{
    private readonly ICredentialStore _credentials;
    private int _claimed;

    /// <param name="credentials">Checked for an already-stored API key so the prompt is suppressed
    /// when one is present.</param>
    public FirstRunGate(ICredentialStore credentials)
    {
        ArgumentNullException.ThrowIfNull(credentials);
        _credentials = credentials;
    }

    /// <summary>
    /// True when the configured provider needs an API key that isn't present yet. Providers that
    /// don't require a key never trigger the prompt.
    /// </summary>
    public bool ShouldPrompt(AppSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // A blank provider type is treated as "Anthropic", so a fresh settings file still gets the
        // key check for that provider.
        var provider = string.IsNullOrWhiteSpace(settings.LlmProviderType) ? "Anthropic" : settings.LlmProviderType;
        if (!LlmProviderFactory.RequiresApiKey(provider))
        {
            return false;
        }

        var slot = LlmKeySlots.ForProvider(provider);
        return string.IsNullOrWhiteSpace(_credentials.GetSecret(slot));
    }

    /// <summary>
    /// Atomically claims the single allowed prompt for this session. Returns <c>true</c> for exactly
    /// one caller, and only when a prompt is genuinely needed, so the dialog never re-fires.
    /// </summary>
    public bool TryClaimPrompt(AppSettings settings)
    {
        // The need is checked before claiming, so a call made while a key is present does not use
        // up the one allowed prompt.
        if (!ShouldPrompt(settings))
        {
            return false;
        }

        // Only the first caller swaps 0 to 1 and sees 0; every later caller sees 1. The claim is
        // never reset, so it holds for the life of this instance.
        return Interlocked.Exchange(ref _claimed, 1) == 0;
    }
}
