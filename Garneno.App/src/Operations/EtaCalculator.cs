namespace Garneno.App.Operations;

/// <summary>
/// Linear ETA from the classic formula: elapsed × (100 − percent) ÷ percent.
/// Percent 0 or below yields null; percent 100 or above yields zero.
/// </summary>
public static class EtaCalculator
{
    public static readonly TimeSpan MinElapsedForEta = TimeSpan.FromSeconds(2);
    public const double MinPercentForEta = 5.0;

    /// <summary>
    /// Returns null when ETA should be hidden (no percent, or too early in the run),
    /// zero when work is complete. Otherwise the estimated remaining time.
    /// </summary>
    public static TimeSpan? Estimate(TimeSpan elapsed, double overallPercent)
    {
        if (overallPercent <= 0) return null;
        if (overallPercent >= 100.0) return TimeSpan.Zero;
        // Early readings are noisy, so the estimate stays hidden until two seconds have passed and
        // five percent is done; below that a small percent would inflate the result.
        if (elapsed < MinElapsedForEta || overallPercent < MinPercentForEta) return null;

        var remainingPercent = 100.0 - overallPercent;
        var scale = elapsed.TotalSeconds / overallPercent;
        // Example: 10 seconds at 20 percent gives 80 × 0.5 = 40 seconds left.
        return TimeSpan.FromSeconds(remainingPercent * scale);
    }
}
