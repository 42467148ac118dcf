namespace Garneno.Core.Sketches;

/// <summary>
/// Approximate quantile estimation using T-digest.
/// Memory is O(delta) where delta is the compression parameter.
/// Accurately estimates percentiles in streaming with bounded memory.
/// </summary>
public sealed class TDigest
{
    public const double DefaultCompressionFactor = 100.0;

    private readonly double _delta;
    private readonly List<(double Mean, long Count)> _centroids = [];
    private bool _sorted = true;

    public TDigest() : this(DefaultCompressionFactor) { }

    public TDigest(double compressionFactor)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(compressionFactor);
        _delta = compressionFactor;
    }

    /// <summary>Total number of values added.</summary>
    public long TotalCount { get; private set; }

    /// <summary>Add a value to the t-digest.</summary>
    public void Add(double value, long count = 1)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(count);

        _centroids.Add((value, count));
        TotalCount += count;
        _sorted = false;

        // Buffered values trigger a merge once there are 2 × delta centroids; with delta 100 that
        // is 200 entries.
        if (_centroids.Count >= (int)(2 * _delta))
        {
            Compress();
        }
    }

    /// <summary>Estimate the value at the given quantile (0.0 to 1.0).</summary>
    public double GetQuantile(double q)
    {
        if (TotalCount == 0) return double.NaN;

        EnsureSorted();

        // Quantiles at or beyond the ends return the smallest or largest centroid mean, with no
        // extrapolation.
        if (q <= 0) return _centroids[0].Mean;
        if (q >= 1) return _centroids[^1].Mean;

        var target = q * TotalCount;
        var cumulative = 0.0;

        for (var i = 0; i < _centroids.Count; i++)
        {
            var count = cumulative + _centroids[i].Count;
            if (count >= target)
            {
                // Interpolate within this centroid
                var mid = cumulative + _centroids[i].Count / 2.0;
                if (i < _centroids.Count - 1 && target >= mid)
                {
                    // Each mean sits at the middle of its centroid's range; the result moves
                    // linearly from this mean toward the next one across the gap between midpoints.
                    var frac = (target - mid) / ((_centroids[i].Count + _centroids[i + 1].Count) / 2.0);
                    return _centroids[i].Mean + frac * (_centroids[i + 1].Mean - _centroids[i].Mean);
                }
                if (i > 0 && target < mid)
                {
                    var prevMid = cumulative - _centroids[i - 1].Count / 2.0;
                    var frac = (target - prevMid) / ((_centroids[i - 1].Count + _centroids[i].Count) / 2.0);
                    return _centroids[i - 1].Mean + frac * (_centroids[i].Mean - _centroids[i - 1].Mean);
                }
                return _centroids[i].Mean;
            }
            cumulative = count;
        }

        return _centroids[^1].Mean;
    }

    private void EnsureSorted()
    {
        if (!_sorted) Compress();
    }

    /// <summary>Compress the digest to bound memory usage.</summary>
    private void Compress()
    {
        // Compress also serves as the sort step: it runs the sort before any merge, and the merge
        // scan depends on ascending means.
        _centroids.Sort((a, b) => a.Mean.CompareTo(b.Mean));
        _sorted = true;

        if (_centroids.Count <= 1) return;

        var newCentroids = new List<(double Mean, long Count)>(_centroids.Count / 2);
        var cumulativeBefore = 0.0;

        var current = _centroids[0];

        for (var i = 1; i < _centroids.Count; i++)
        {
            var next = _centroids[i];
            // q is the quantile at the midpoint of the current centroid, measured against all
            // values added.
            var q = (cumulativeBefore + current.Count / 2.0) / TotalCount;
            // The merge limit 4·N·q(1−q)/delta is largest at the median and falls toward zero at
            // the tails, so tail centroids stay small and extreme quantiles stay sharp.
            var k = 4.0 * TotalCount * q * (1.0 - q) / _delta;

            if (current.Count + next.Count <= k)
            {
                // Merge into current centroid
                var newMean = (current.Mean * current.Count + next.Mean * next.Count) / (current.Count + next.Count);
                current = (newMean, current.Count + next.Count);
            }
            else
            {
                newCentroids.Add(current);
                cumulativeBefore += current.Count;
                current = next;
            }
        }

        newCentroids.Add(current);
        _centroids.Clear();
        _centroids.AddRange(newCentroids);
    }
}
