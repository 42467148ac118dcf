namespace Garneno.Llm;

/// <summary>
/// Classifies an LLM exception by walking the <see cref="Exception.InnerException"/>
/// chain — read-only, no unwrapping (so a downstream rethrow that wraps the original
/// exception still classifies correctly).
/// </summary>
public static class LlmErrorClassifier
{
    /// <summary>
    /// Walks the inner-exception chain from outermost to innermost and returns the first
    /// matching <see cref="LlmErrorKind"/>.
    /// </summary>
    /// <param name="exception">The exception to classify.</param>
    /// <returns>The first known <see cref="LlmErrorKind"/> found in the chain, or
    /// <see cref="LlmErrorKind.Unknown"/>.</returns>
    public static LlmErrorKind ClassifyKind(Exception exception)
    {
        // Starts with the exception itself, then follows InnerException links. The outermost
        // recognised type wins over any deeper one.
        for (Exception? current = exception; current is not null; current = current.InnerException)
        {
            // Each arm matches one type. Any exception type not listed, including a bare
            // LlmException or LlmAttachmentException, maps to Unknown and lets the walk continue
            // inward.
            var kind = current switch
            {
                LlmNotConfiguredException => LlmErrorKind.NotConfigured,
                LlmContentPolicyException => LlmErrorKind.ContentPolicy,
                LlmAuthException => LlmErrorKind.Auth,
                LlmCreditsExhaustedException => LlmErrorKind.CreditsExhausted,
                LlmRateLimitedException => LlmErrorKind.RateLimited,
                LlmTimeoutException => LlmErrorKind.Timeout,
                LlmTransportException => LlmErrorKind.Transport,
                LlmServerException => LlmErrorKind.Server,
                LlmRequestTooLargeException => LlmErrorKind.RequestTooLarge,
                LlmContextOverflowException => LlmErrorKind.ContextOverflow,
                _ => LlmErrorKind.Unknown
            };

            // Unknown here means only that this layer is unrecognised. The loop keeps going, so an
            // unfamiliar wrapper does not hide a known inner error.
            if (kind != LlmErrorKind.Unknown)
            {
                return kind;
            }
        }

        // Reached only when no layer in the chain matched.
        return LlmErrorKind.Unknown;
    }

    /// <summary>
    /// Walks the inner-exception chain from outermost to innermost, returning the first
    /// <see cref="LlmRateLimitedException.RetryAfter"/> found (or <c>null</c> if none).
    /// </summary>
    /// <param name="exception">The exception to inspect.</param>
    /// <returns>The provider-suggested delay before retrying, or <c>null</c> if no
    /// rate-limited inner exception is present.</returns>
    public static TimeSpan? FindRetryAfter(Exception exception)
    {
        // Returns the first rate-limited exception that carries a RetryAfter value. A rate-limited
        // exception with a null RetryAfter is skipped, so a deeper one can still supply the delay.
        for (Exception? current = exception; current is not null; current = current.InnerException)
        {
            if (current is LlmRateLimitedException rateLimited && rateLimited.RetryAfter is { } retryAfter)
            {
                return retryAfter;
            }
        }

        // A null result means no layer suggested a delay, so the caller chooses its own backoff.
        return null;
    }
}
