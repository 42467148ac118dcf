/*
 * Converts a NetScaler trace using an editcap path that the caller supplies.
 */
namespace Garneno.App.Services;

public interface INetScalerTraceConverter
{
    Task<NetScalerConversionResult> ConvertAsync(string editcapPath, string tracePath, CancellationToken ct = default);
}
