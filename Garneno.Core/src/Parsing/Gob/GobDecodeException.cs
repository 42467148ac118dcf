namespace Garneno.Core.Parsing.Gob;

/// <summary>
/// Raised when a gob stream cannot be decoded: malformed framing, a value that runs past
/// the end of its buffer, or an internally inconsistent type table.
/// </summary>
public sealed class GobDecodeException : Exception
{
    /// <summary>
    /// The parameterless and inner-exception constructors follow the standard exception pattern so
    /// callers can wrap lower-level failures.
    /// </summary>
    public GobDecodeException()
    {
    }

    public GobDecodeException(string message)
        : base(message)
    {
    }

    public GobDecodeException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
