namespace Garneno.Llm;

/// <summary>
/// Universal LLM error kinds, mapped per provider.
/// </summary>
public enum LlmErrorKind
{
    /// <summary>
    /// Unknown is the zero value, so an unset kind reads as Unknown.
    /// </summary>
    Unknown,
    NotConfigured,
    Auth,
    CreditsExhausted,
    RateLimited,
    Timeout,
    Transport,
    Server,
    RequestTooLarge,
    ContextOverflow,
    ContentPolicy
}
