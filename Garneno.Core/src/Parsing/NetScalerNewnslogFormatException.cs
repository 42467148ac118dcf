using System;

namespace Garneno.Core.Parsing;

/// <summary>
/// Thrown when a NetScaler <c>newnslog</c> file does not have the expected format.
/// </summary>
public sealed class NetScalerNewnslogFormatException : Exception
{
    /// <summary>
    /// The standard constructor trio, so the type can be built like any other exception.
    /// </summary>
    public NetScalerNewnslogFormatException()
    {
    }

    public NetScalerNewnslogFormatException(string message)
        : base(message)
    {
    }

    public NetScalerNewnslogFormatException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
