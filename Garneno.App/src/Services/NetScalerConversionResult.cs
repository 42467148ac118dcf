/*
 * Carries a converted NetScaler trace's pcap path and display name, plus the exception raised when
 * conversion fails.
 */
namespace Garneno.App.Services;

public sealed record NetScalerConversionResult(string ConvertedPcapPath, string SourceDisplayName);

/// <summary>
/// Thrown when conversion of a NetScaler trace fails.
/// </summary>
public sealed class NetScalerTraceConversionException : Exception
{
    public NetScalerTraceConversionException()
    {
    }

    public NetScalerTraceConversionException(string message)
        : base(message)
    {
    }

    /// <summary>
    /// Keeps the underlying failure as InnerException, so callers can inspect the original cause.
    /// </summary>
    public NetScalerTraceConversionException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
