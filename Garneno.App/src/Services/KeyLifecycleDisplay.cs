namespace Garneno.App.Services;

/// <summary>
/// Pure mapping from a <see cref="KeyLifecycleState"/> to user-facing label text — NEVER touches
/// UI, the credential store, or a provider. One shared wording surface so the plain-language
/// chip and badge describe the same state identically.
/// </summary>
public static class KeyLifecycleDisplay
{
    /// <summary>Short plain-language chip text —
    /// <c>🟢/🟡/🔴</c>-prefixed, interpretable at a glance without knowing the raw
    /// <see cref="KeyState"/> enum names. A <see cref="KeyState.Degraded"/> state carries a
    /// sub-reason (<see cref="KeyLifecycleState.Reason"/>) that refines the wording.</summary>
    public static string ChipText(KeyLifecycleState state) => state.State switch
    {
        KeyState.NoKey => "🔴 No API key",
        KeyState.Unvalidated => "🟡 Key unverified",
        KeyState.Validating => "⏳ Verifying key…",
        KeyState.Valid => "🟢 Key verified",
        KeyState.NotRequired => "🟢 No key needed",
        KeyState.Degraded => state.Reason switch
        {
            DegradedReason.AuthRejected => "🔴 Key rejected",
            DegradedReason.CreditsExhausted => "🔴 Out of credits",
            DegradedReason.RateLimited => "🟡 Rate-limited",
            DegradedReason.ServerError => "🔴 Provider error",
            _ => "🔴 LLM unreachable",
        },
        _ => "🟡 Key unverified",
    };

    /// <summary>Longer plain-language sentence for the badge. Same sub-reason refinement as
    /// <see cref="ChipText"/>, so both views describe the same state identically.</summary>
    public static string Describe(KeyLifecycleState state) => state.State switch
    {
        KeyState.NoKey => "No API key is configured for the active provider.",
        KeyState.Unvalidated => "An API key is saved but hasn't been verified with the provider yet.",
        KeyState.Validating => "Checking the API key with the provider…",
        KeyState.Valid => "The API key was verified with the provider.",
        KeyState.NotRequired => "The active OpenAI-compatible endpoint is set up to run without an API key (e.g. a local Ollama server).",
        KeyState.Degraded => state.Reason switch
        {
            DegradedReason.AuthRejected => "The provider rejected the saved API key on the last call — it may be expired or revoked.",
            DegradedReason.CreditsExhausted => "The provider reported the account is out of credits — the key authenticates but calls are failing.",
            DegradedReason.RateLimited => "The provider is rate-limiting calls right now.",
            DegradedReason.ServerError => "The provider reported a server-side error on the last call.",
            _ => "The provider could not be reached on the last call.",
        },
        _ => "An API key is saved but hasn't been verified with the provider yet.",
    };
}
