namespace Garneno.Storage.Memory;

/// <summary>Estimates the in-memory footprint of a session from the raw bytes it loads.</summary>
public static class SessionFootprintEstimator
{
    /// <summary>Heap bytes per raw byte; the memory bench prints its measured ratio beside this default.</summary>
    private const double ExpansionFactor = 4.0;

    public static long Estimate(long rawBytes) => rawBytes <= 0 ? 0 : (long)(rawBytes * ExpansionFactor);
}
