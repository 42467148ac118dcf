/*
 * Defines the exception that parse failures raise, carrying an optional error kind plus the line
 * number and position where the failure occurred; only the five-argument constructor records a
 * location.
 */
namespace Garneno.Config;

/// <summary>
/// Raised when the configuration parser encounters a structural defect that the
/// caller cannot reasonably recover from.
/// </summary>
public sealed class PanConfigParseException : Exception
{
    public PanConfigParseException()
    {
    }

    public PanConfigParseException(string message)
        : base(message)
    {
    }

    public PanConfigParseException(string message, Exception innerException)
        : base(message, innerException)
    {
    }

    /// <summary>
    /// LineNumber and LinePosition stay null here.
    /// </summary>
    public PanConfigParseException(PanConfigParseErrorKind kind, string message)
        : base(message)
    {
        Kind = kind;
    }

    /// <summary>
    /// Either location value may be passed as null when the location is unknown.
    /// </summary>
    public PanConfigParseException(
        PanConfigParseErrorKind kind,
        string message,
        int? lineNumber,
        int? linePosition,
        Exception? innerException = null)
        : base(message, innerException)
    {
        Kind = kind;
        LineNumber = lineNumber;
        LinePosition = linePosition;
    }

    /// <summary>
    /// The first three constructors leave this at default(PanConfigParseErrorKind).
    /// </summary>
    public PanConfigParseErrorKind Kind { get; }

    public int? LineNumber { get; }

    public int? LinePosition { get; }
}
