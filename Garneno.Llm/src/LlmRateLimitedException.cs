namespace Garneno.Llm;

/// <summary>
/// Raised when a provider returns 429 Too Many Requests. <see cref="RetryAfter"/> carries the parsed
/// <c>Retry-After</c> header (seconds, or an HTTP date relative to now) so retry loops can honour the
/// server's hint exactly instead of guessing a delay. A 429 sibling of <see cref="LlmRequestTooLargeException"/>.
/// </summary>
public sealed class LlmRateLimitedException : LlmException
{
    /// <summary>
    /// These constructors leave both StatusCode and RetryAfter null, so a retry loop must supply
    /// its own backoff.
    /// </summary>
    public LlmRateLimitedException()
    {
    }

    public LlmRateLimitedException(string message) : base(message)
    {
    }

    public LlmRateLimitedException(string message, Exception innerException) : base(message, innerException)
    {
    }

    /// <summary>
    /// Routes the status code through the base class, so a 429 keeps StatusCode populated next to
    /// RetryAfter.
    /// </summary>
    public LlmRateLimitedException(string message, int statusCode, TimeSpan? retryAfter)
        : base(message, statusCode)
    {
        // A null value means no usable hint from the server, not a zero-second wait.
        this.RetryAfter = retryAfter;
    }

    /// <summary>
    /// How long the provider asked the caller to wait, parsed from its <c>Retry-After</c> header. Null
    /// when the header is absent or unparseable, in which case the caller falls back to its own backoff.
    /// </summary>
    public TimeSpan? RetryAfter { get; }
}
