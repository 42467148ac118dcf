/*
 * Sealed exception with no members of its own; each constructor forwards an optional message and
 * inner exception to the base Exception constructors.
 */
namespace Garneno.Core.Parsing;

public sealed class ProcmonPmlFormatException : Exception
{
    public ProcmonPmlFormatException()
    {
    }

    public ProcmonPmlFormatException(string message)
        : base(message)
    {
    }

    public ProcmonPmlFormatException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
