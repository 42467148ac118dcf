namespace Garneno.Llm;

/// <summary>
/// Exception for LLM timeouts. Subclass of <see cref="LlmException"/>
/// carrying optional timeout seconds.
/// </summary>
public sealed class LlmTimeoutException : LlmException
{
    /// <summary>
    /// Creates an uninitialised timeout exception.
    /// </summary>
    public LlmTimeoutException() { }

    /// <summary>
    /// Creates a timeout exception with a message.
    /// </summary>
    public LlmTimeoutException(string message) : base(message) { }

    /// <summary>
    /// Creates a timeout exception wrapping an inner exception.
    /// </summary>
    public LlmTimeoutException(string message, Exception innerException)
        : base(message, innerException) { }

    /// <summary>
    /// Creates a timeout exception with the original timeout in seconds.
    /// </summary>
    /// <param name="message">Human-readable description of the timeout.</param>
    /// <param name="timeoutSeconds">The caller-supplied deadline, in seconds.</param>
    /// <param name="innerException">The originating exception; when omitted a
    /// <see cref="TimeoutException"/> carrying <paramref name="message"/> is used.</param>
    public LlmTimeoutException(string message, int timeoutSeconds, Exception? innerException = null)
        : base(message, innerException ?? new TimeoutException(message))
    {
        // Set only by this overload, so TimeoutSeconds stays null for every other constructor.
        // With no inner exception given, a TimeoutException carrying the same message becomes the
        // inner exception, so callers always find one.
        TimeoutSeconds = timeoutSeconds;
    }

    /// <summary>
    /// Gets the original timeout in seconds, if available.
    /// </summary>
    public int? TimeoutSeconds { get; }
}
