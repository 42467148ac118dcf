namespace Garneno.Core.Diagnostics;

/// <summary>
/// Tracks the peak number of concurrently-live holders of a guarded scope.
/// </summary>
public sealed class ConcurrencyHighWaterMark
{
    /// <summary>
    /// Count of holders currently between Enter and Exit; an Exit without a matching Enter drives
    /// it below the true value.
    /// </summary>
    private int _live;
    private int _peak;

    /// <summary>Peak observed concurrency since the instance was constructed.</summary>
    public int Peak => Volatile.Read(ref _peak);

    /// <summary>Call at the top of a guarded scope.</summary>
    public void Enter()
    {
        var now = Interlocked.Increment(ref _live);
        var observed = Volatile.Read(ref _peak);
        while (now > observed)
        {
            // Publish only if no other thread raised the peak since it was read, so a higher value
            // is never overwritten.
            var prior = Interlocked.CompareExchange(ref _peak, now, observed);
            if (prior == observed)
            {
                break;
            }

            // Lost the race; retry against the newer peak, stopping once it already covers this
            // count.
            observed = prior;
        }
    }

    /// <summary>Call on every exit path (<c>finally</c> / <c>using</c> disposal).</summary>
    public void Exit() => Interlocked.Decrement(ref _live);
}
