namespace Garneno.Llm;

/// <summary>
/// Exception for transport-layer failures (network issues, DNS resolution,
/// TLS handshake, socket-level errors). Subclass of <see cref="LlmException"/>.
/// </summary>
/// <remarks>
/// Covers cases that are not expected HTTP errors but actual transport failures
/// that prevent communication entirely. Connect timeouts and request-level
/// timeouts are represented by <see cref="LlmTimeoutException"/> instead; this
/// exception is thrown as a fallback for transport-layer failures that are
/// neither connect-timeout nor request-timeout in shape — e.g. DNS resolution
/// failure or TLS handshake failure.
/// </remarks>
public sealed class LlmTransportException : LlmException
{
    /// <summary>
    /// Thrown for transport failures that are neither connect nor request timeouts, such as DNS or
    /// TLS errors; timeouts use LlmTimeoutException, so handlers catching this type will not see
    /// them.
    /// </summary>
    public LlmTransportException() { }

    public LlmTransportException(string message) : base(message) { }

    public LlmTransportException(string message, Exception innerException)
        : base(message, innerException) { }
}
