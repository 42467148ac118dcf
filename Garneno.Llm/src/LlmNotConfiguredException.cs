namespace Garneno.Llm;

/// <summary>
/// Thrown when a commission tries to call an LLM and nothing is configured to serve it — typically no
/// API key in Settings, and so no reachable <c>NoApiKeyProvider</c> at the end of the chain. Failing
/// fast beats a silent wait on a TCP connection to an unreachable <c>localhost:8080</c> endpoint, and
/// the exception names the exact gap for the operator. Sealed so an exhaustive <c>catch</c> cannot
/// miss a subclass.
/// </summary>
public sealed class LlmNotConfiguredException : LlmException
{
    /// <summary>
    /// These constructors never set StatusCode, so a not-configured failure always reports a null
    /// status.
    /// </summary>
    public LlmNotConfiguredException()
    {
    }

    public LlmNotConfiguredException(string message) : base(message)
    {
    }

    public LlmNotConfiguredException(string message, Exception innerException) : base(message, innerException)
    {
    }

    /// <summary>
    /// Whether <paramref name="exception"/> is — or wraps somewhere in its inner-exception chain — a
    /// <see cref="LlmNotConfiguredException"/>. The function engine wraps a handler's throw in its own
    /// exception, while the message processor's sync-over-async bridge may unwrap an
    /// <see cref="AggregateException"/> to the inner cause, so neither the outer nor the inner type is
    /// guaranteed at every catch site — this walks the chain so the operator's "configure an endpoint"
    /// alert reaches the catcher either way.
    /// </summary>
    public static bool AppearsIn(Exception exception)
    {
        // Walks outward-in through InnerException until the chain ends at null, so a null argument
        // simply returns false rather than throwing.
        for (var current = exception; current != null; current = current.InnerException)
        {
            // The type test also matches nothing derived, since the class is sealed; a wrapper of
            // any other type is skipped and the walk continues inward.
            if (current is LlmNotConfiguredException)
            {
                return true;
            }
        }

        // Reached when no link in the chain, including the outermost exception itself, is this
        // type.
        return false;
    }
}
