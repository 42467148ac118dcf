namespace Garneno.Core.Parsing.Evtx;

// Thrown when the bytes cannot be interpreted as a well-formed event log.
public sealed class EvtxFormatException : System.Exception
{
    /// <summary>
    /// Parameterless and inner-exception constructors follow the standard exception pattern, so
    /// callers can wrap a lower-level failure.
    /// </summary>
    public EvtxFormatException()
    {
    }

    public EvtxFormatException(string message)
        : base(message)
    {
    }

    public EvtxFormatException(string message, System.Exception innerException)
        : base(message, innerException)
    {
    }
}
