using System;
using System.Collections.Generic;
using System.Linq;
using Garneno.Core.Analysis;
using Garneno.Core.Models;

namespace Garneno.Core.Sampling;

/// <summary>
/// Reduces a very large loaded body to a representative working sample: the top N lines
/// by severity PLUS a random sample of the rest (what the body looks like overall).
/// </summary>
public sealed class StratifiedSampler
{
    public const int DefaultTopNBySeverity = 10_000;
    public const double DefaultRandomRatio = 0.005; // 0.5%
    public const int DefaultMaxRandomLines = 40_000;

    /// <summary>Bodies at or under this line count pass through whole.</summary>
    public const int SamplingThreshold = 50_000;

    private readonly int _topNBySeverity;
    private readonly double _randomRatio;
    private readonly int _maxRandomLines;
    private readonly int _seed;

    public StratifiedSampler() : this(DefaultTopNBySeverity, DefaultRandomRatio, DefaultMaxRandomLines)
    {
    }

    /// <param name="seed">
    /// For reproducible sampling — when non-zero, an identical call returns an identical
    /// sample rather than a fresh draw from the shared <see cref="Random.Shared"/>. Needed
    /// by any caller that drills back into a sample it produced earlier (drill-to-log: the
    /// artifact answering "why was this flagged" must be the same lines the model was shown,
    /// not a re-roll). Zero (the default) preserves nondeterminism so repeated fresh samples
    /// differ from one another — analysis callers that don't drill back are unaffected.
    /// </param>
    public StratifiedSampler(int topNBySeverity, double randomRatio, int maxRandomLines, int seed = 0)
    {
        // Ratio and top-N must be positive; only the random cap may be zero.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(topNBySeverity);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(randomRatio);
        ArgumentOutOfRangeException.ThrowIfNegative(maxRandomLines);

        _topNBySeverity = topNBySeverity;
        _randomRatio = randomRatio;
        _maxRandomLines = maxRandomLines;
        _seed = seed;
    }

    public (IReadOnlyList<LogLine> Lines, SampleBasis? Basis) Sample(IReadOnlyList<LogLine> lines)
    {
        ArgumentNullException.ThrowIfNull(lines);

        // At or under the threshold, the body IS its own (complete) representative sample.
        // SampleBasis is meaningful exactly and only when sampling actually happened.
        if (lines.Count <= SamplingThreshold)
        {
            return (lines, null);
        }

        // top-N by severity
        List<LogLine> severityLines = lines
            .Where(l => l.Severity.HasValue)
            .OrderByDescending(l => (int)l.Severity!.Value)
            .Take(_topNBySeverity)
            .ToList();

        // everything not already taken by severity
        HashSet<LineRef> severityRefs = severityLines.Select(l => l.Ref).ToHashSet();
        // Lines are matched by Ref, not by reference, so any line sharing a Ref with a severity
        // pick is excluded from the random draw as well.
        IEnumerable<LogLine> rest = lines.Where(l => !severityRefs.Contains(l.Ref));

        // Example: 1,000,000 lines at 0.5% gives ceil(5000) = 5000 random lines; 20,000,000 lines
        // would give 100,000, capped at 40,000 by default.
        int randomCount = Math.Min(_maxRandomLines, (int)Math.Ceiling(lines.Count * _randomRatio));

        // reservoir sampling (Algorithm R) for unbiased sampling without materializing rest twice
        List<LogLine> randomLines = ReservoirSample(rest, randomCount);

        System.Collections.Generic.List<LogLine> sampled = severityLines.Concat(randomLines).ToList();
        return (
            sampled,
            new SampleBasis(TotalLines: lines.Count, SampleLines: sampled.Count));
    }

    private List<LogLine> ReservoirSample(IEnumerable<LogLine> source, int k)
    {
        // A zero cap (allowed by the constructor) returns no random lines, leaving only the
        // severity picks.
        if (k <= 0)
        {
            return [];
        }

        // A fixed non-zero seed builds a new Random on each call, so the same input gives the same
        // draw; seed zero uses the shared generator and varies.
        var rng = _seed == 0 ? Random.Shared : new Random(_seed);
        var reservoir = new List<LogLine>(k);
        int seen = 0;

        foreach (LogLine item in source)
        {
            if (reservoir.Count < k)
            {
                reservoir.Add(item);
            }
            else
            {
                // Algorithm R: item number seen+1 replaces a reservoir slot with probability
                // k/(seen+1), which keeps every item of the rest equally likely to end up in the
                // sample.
                int j = rng.Next(seen + 1);
                if (j < k)
                {
                    reservoir[j] = item;
                }
            }

            seen++;
        }

        return reservoir;
    }
}
