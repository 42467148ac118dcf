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
    ContentPolicy,

    // The names the error presenter reads for the same kinds.
    MissingApiKey = NotConfigured,
    Authentication = Auth,
    InsufficientCredits = CreditsExhausted,
    Connection = Transport,
    ServerError = Server,
    PayloadTooLarge = RequestTooLarge,
    ContextWindowExceeded = ContextOverflow,
}
