/*
 * Turns a collection of events from several sources into derived views: a time-ordered stream,
 * time windows where several sources burst together, entity keys seen in more than one source, and
 * ranked events that may have caused a symptom. The class has no fields, so every public method
 * works only on the collection and settings passed to it. Cluster detection counts events per
 * source in fixed time buckets, flags buckets far above that source's mean, then looks for anchors
 * where enough sources are flagged at once. The resulting clusters are merged by Dedupe and
 * SameKeys. Causal ranking collects context from the minute before the symptom, asks
 * TemplatePrecedenceGraph for preceding templates, and adds fixed weights for each matching
 * feature.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Garneno.Core.Models;

namespace Garneno.Correlation;

public sealed class CorrelationService : ICorrelationService
{
    /// <inheritdoc />
    public IReadOnlyList<UnifiedEvent> GetUnifiedStream(IReadOnlyCollection<UnifiedEvent> events)
    {
        ArgumentNullException.ThrowIfNull(events);

        // Copying to an array leaves the caller's collection unsorted. Array.Sort is not stable,
        // so events with equal timestamps may come out in any order.
        var sorted = events.ToArray();
        Array.Sort(sorted, static (a, b) => a.TimestampUtc.CompareTo(b.TimestampUtc));
        return sorted;
    }

    /// <inheritdoc />
    public IReadOnlyList<TemporalCluster> FindTemporalClusters(IReadOnlyCollection<UnifiedEvent> events, CorrelationConfig config)
    {
        ArgumentNullException.ThrowIfNull(events);
        ArgumentNullException.ThrowIfNull(config);

        if (events.Count == 0)
        {
            return Array.Empty<TemporalCluster>();
        }

        var minTime = events.Min(e => e.TimestampUtc);
        var maxTime = events.Max(e => e.TimestampUtc);

        var bucketTicks = config.BucketWidth.Ticks;
        var baseTicks = minTime.UtcTicks / bucketTicks;
        // Buckets are numbered by integer division of UTC ticks. Example with 1-minute buckets:
        // 10:00:30 to 10:03:10 gives bucket indexes 0 through 3, so bucketCount is 4.
        var bucketCount = (int)((maxTime.UtcTicks / bucketTicks) - baseTicks + 1);

        // 1. Build per-source bucket histograms
        var histograms = new Dictionary<Guid, int[]>();
        foreach (var ev in events)
        {
            var bucketIndex = (int)((ev.TimestampUtc.UtcTicks / bucketTicks) - baseTicks);
            if (!histograms.TryGetValue(ev.Ref.SourceId, out var counts))
            {
                // Every histogram spans the full bucket range, so an index means the same time
                // slot for every source. Empty slots count as zero and lower that source's mean.
                counts = new int[bucketCount];
                histograms[ev.Ref.SourceId] = counts;
            }

            counts[bucketIndex]++;
        }

        // 2. Identify per-source anomalous buckets (> mean + sigma * stddev)
        var anomalySets = new Dictionary<Guid, HashSet<int>>();
        foreach (var (sourceId, counts) in histograms)
        {
            // Example: with one spike among n otherwise-zero buckets, the spike sits sqrt(n-1)
            // deviations above the mean. At the default sigma of 3, at least 11 buckets are needed
            // before any single spike can be flagged.
            var (mean, stdDev) = MeanAndStdDev(counts);
            var threshold = mean + config.SigmaThreshold * stdDev;

            var anomalies = new HashSet<int>();
            for (var i = 0; i < counts.Length; i++)
            {
                // When the deviation is zero, the threshold equals the mean, so flat histograms
                // flag nothing. The mean check only changes the result when SigmaThreshold is
                // negative.
                if (counts[i] > threshold && counts[i] > mean)
                {
                    anomalies.Add(i);
                }
            }

            // Sources with no flagged bucket are left out and can never contribute to a cluster.
            if (anomalies.Count > 0)
            {
                anomalySets[sourceId] = anomalies;
            }
        }

        // 3. Slide over anomalous buckets and find multi-source clusters
        var clusterWidthInBuckets = Math.Max(1, (int)(config.CoincidenceWindow.Ticks / bucketTicks));
        var candidates = new List<TemporalCluster>();

        // Each anchor looks at offsets from -(w-1) to w-1, which is 2w-1 buckets. With the
        // defaults w is 1, so only the anchor bucket itself is checked. A 3-minute window over
        // 1-minute buckets spans five buckets.
        for (var anchorIndex = 0; anchorIndex < bucketCount; anchorIndex++)
        {
            var contributions = new Dictionary<Guid, int>();

            foreach (var (sourceId, anomalies) in anomalySets)
            {
                var total = 0;
                for (var offset = -clusterWidthInBuckets + 1; offset < clusterWidthInBuckets; offset++)
                {
                    var idx = anchorIndex + offset;
                    if (idx >= 0 && idx < bucketCount && anomalies.Contains(idx))
                    {
                        // The contribution is the number of events in the flagged buckets, not the
                        // number of flagged buckets.
                        total += histograms[sourceId][idx];
                    }
                }

                if (total > 0)
                {
                    contributions[sourceId] = total;
                }
            }

            if (contributions.Count >= config.MinContributingSources)
            {
                // The reported span is only the anchor bucket, even though contributions may come
                // from neighbouring buckets.
                var clusterStart = new DateTimeOffset((baseTicks + anchorIndex) * bucketTicks, TimeSpan.Zero);
                var clusterEnd = clusterStart + config.BucketWidth;
                var totalScore = contributions.Values.Sum();

                candidates.Add(new TemporalCluster(clusterStart, clusterEnd, contributions, totalScore));
            }
        }

        // 4. Merge overlapping / adjacent candidates with identical source sets
        var deduped = Dedupe(candidates);
        // The list is ranked by summed event count, highest first, after merging.
        deduped.Sort(static (a, b) => b.AnomalyScore.CompareTo(a.AnomalyScore));
        return deduped;
    }

    /// <inheritdoc />
    public IReadOnlyList<EntityKey> GetSharedEntities(
        IReadOnlyCollection<UnifiedEvent> events,
        int minSources = 2)
    {
        ArgumentNullException.ThrowIfNull(events);
        if (minSources < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(minSources), minSources, "Must be at least 1.");
        }

        var keyToSources = new Dictionary<EntityKey, HashSet<Guid>>();
        foreach (var ev in events)
        {
            foreach (var key in ev.EntityRefs)
            {
                if (!keyToSources.TryGetValue(key, out var sources))
                {
                    sources = [];
                    keyToSources[key] = sources;
                }

                // Sources are stored in a set, so many events from one source carrying the same
                // key count once toward minSources.
                sources.Add(ev.Ref.SourceId);
            }
        }

        var shared = new List<EntityKey>();
        foreach (var (key, sources) in keyToSources)
        {
            if (sources.Count >= minSources)
            {
                shared.Add(key);
            }
        }

        // The order follows Dictionary enumeration, which is not guaranteed.
        return shared;
    }

    /// <inheritdoc />
    public IReadOnlyList<CausalCandidate> FindCausalCandidates(
        IReadOnlyCollection<UnifiedEvent> events,
        DateTimeOffset symptomUtc,
        TimeSpan lookback = default,
        int maxResults = 10)
    {
        ArgumentNullException.ThrowIfNull(events);
        if (maxResults < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(maxResults), maxResults, "Must be at least 1.");
        }

        // A default or explicit zero lookback both become five minutes.
        if (lookback == TimeSpan.Zero)
        {
            lookback = TimeSpan.FromMinutes(5);
        }

        var windowStart = symptomUtc - lookback;
        // The symptom context covers the 60 seconds up to and including symptomUtc.
        var symptomWindowStart = symptomUtc - TimeSpan.FromSeconds(60);

        // 1. Find entity keys shared with symptom events in the immediate symptom window
        var symptomEntityKeys = new HashSet<EntityKey>();
        var symptomTemplateIds = new HashSet<int>();
        var symptomSources = new HashSet<Guid>();

        foreach (var ev in events)
        {
            if (ev.TimestampUtc >= symptomWindowStart && ev.TimestampUtc <= symptomUtc)
            {
                foreach (var key in ev.EntityRefs)
                {
                    symptomEntityKeys.Add(key);
                }

                if (ev.TemplateId.HasValue)
                {
                    symptomTemplateIds.Add(ev.TemplateId.Value);
                }

                symptomSources.Add(ev.Ref.SourceId);
            }
        }

        // 2. Walk the template precedence graph to find likely causes of symptom templates
        var precedenceGraph = TemplatePrecedenceGraph.Build(events, lookback);
        // Cause templates are looked up only for templates seen in the symptom context.
        var causeCandidateTemplates = new HashSet<int>();
        foreach (var symptomTemplateId in symptomTemplateIds)
        {
            foreach (var causeTemplateId in precedenceGraph.GetLikelyCauses(symptomTemplateId, minCooccurrences: 2))
            {
                causeCandidateTemplates.Add(causeTemplateId);
            }
        }

        // 3. Score every candidate event in the lookback window
        var candidates = new List<CausalCandidate>();
        foreach (var ev in events)
        {
            // Only events in [symptomUtc - lookback, symptomUtc - 60 s) are scored. Later events
            // are skipped as well. With a lookback of 60 seconds or less, nothing qualifies.
            if (ev.TimestampUtc >= symptomWindowStart || ev.TimestampUtc < windowStart)
            {
                continue;
            }

            var reasons = new List<string>();
            var score = 0f;

            // Shared entity key bonus
            var sharedKeyCount = ev.EntityRefs.Count(symptomEntityKeys.Contains);
            if (sharedKeyCount > 0)
            {
                // One shared key adds about 0.133; three or more add the full 0.4. The four
                // weights sum to 1.0.
                var keyBonus = Math.Min(sharedKeyCount / 3f, 1f);
                score += keyBonus * 0.4f;
                reasons.Add(string.Create(CultureInfo.InvariantCulture, $"shared {sharedKeyCount} entity key(s) with symptom context"));
            }

            // Template precedence bonus
            if (ev.TemplateId.HasValue && causeCandidateTemplates.Contains(ev.TemplateId.Value))
            {
                score += 0.3f;
                reasons.Add(string.Create(CultureInfo.InvariantCulture, $"template {ev.TemplateId.Value} statistically precedes symptom template(s)"));
            }

            // Cross-source bonus (candidates outside the symptom source)
            if (!symptomSources.Contains(ev.Ref.SourceId))
            {
                score += 0.1f;
                reasons.Add("cross-source event");
            }

            // Temporal proximity bonus (closer to symptom = higher score, but more than 1 min)
            var deltaMinutes = (symptomWindowStart - ev.TimestampUtc).TotalSeconds;
            var maxDelta = lookback.TotalSeconds - 60;
            if (maxDelta > 0)
            {
                // Example with a 5-minute lookback: maxDelta is 240 s. An event 120 s before the
                // symptom window scores 1 - 120/240 = 0.5, which adds 0.1. An event at windowStart
                // adds 0.
                var proximity = (float)(1.0 - deltaMinutes / maxDelta);
                score += Math.Clamp(proximity, 0f, 1f) * 0.2f;
            }

            // Proximity adds no reason text. Nearly every in-window event passes this check; only
            // one at windowStart with no other feature scores zero.
            if (score > 0)
            {
                candidates.Add(new CausalCandidate(ev.Ref, ev.TimestampUtc, ev.TemplateId, Math.Clamp(score, 0f, 1f), reasons));
            }
        }

        candidates.Sort(static (a, b) => b.ConfidenceScore.CompareTo(a.ConfidenceScore));
        // Slice returns a new list holding the top maxResults. List.Sort is unstable, so
        // candidates with equal scores may appear in any order.
        return candidates.Count > maxResults ? candidates.Slice(0, maxResults) : candidates;
    }

    /// <summary>
    /// This is the population deviation (divides by n). Histograms always have at least one bucket,
    /// so the empty branch does not occur there.
    /// </summary>
    private static (double Mean, double StdDev) MeanAndStdDev(int[] values)
    {
        if (values.Length == 0)
        {
            return (0, 0);
        }

        var mean = values.Average();
        var variance = 0.0;
        foreach (var v in values)
        {
            var diff = v - mean;
            variance += diff * diff;
        }

        var stdDev = Math.Sqrt(variance / values.Length);
        return (mean, stdDev);
    }

    /// <summary>
    /// Merge temporally adjacent or overlapping clusters that share the same set of source IDs.
    /// Reduces redundancy when adjacent buckets both exceed the threshold.
    /// </summary>
    private static List<TemporalCluster> Dedupe(List<TemporalCluster> clusters)
    {
        if (clusters.Count <= 1)
        {
            return clusters;
        }

        // This sorts the caller's list in place by start time.
        clusters.Sort(static (a, b) => a.StartUtc.CompareTo(b.StartUtc));

        var merged = new List<TemporalCluster> { clusters[0] };
        for (var i = 1; i < clusters.Count; i++)
        {
            var current = clusters[i];
            var last = merged[^1];

            // A cluster ends one bucket after it starts, so the next bucket's start equals it and
            // counts as adjacent. Example: same-source clusters at 10:00, 10:01 and 10:02 chain
            // into one 10:00–10:03 cluster. Because the comparison is against the already merged
            // end, the chain keeps growing.
            var overlapsOrAdjacent = current.StartUtc <= last.EndUtc;
            var sameSources = SameKeys(current.Contributors, last.Contributors);

            if (overlapsOrAdjacent && sameSources)
            {
                // Keep the higher-scoring cluster and extend its end to the current cluster's end
                var stronger = current.AnomalyScore > last.AnomalyScore ? current : last;
                // The merged cluster keeps the stronger cluster's contributors and score, takes
                // the earlier cluster's start and the later cluster's end.
                var newLast = stronger with
                {
                    StartUtc = last.StartUtc,
                    EndUtc = current.EndUtc,
                };
                merged[^1] = newLast;
            }
            else
            {
                // A change in the source set starts a new cluster, even when the times overlap.
                merged.Add(current);
            }
        }

        return merged;
    }

    /// <summary>
    /// Compares key sets only; contribution counts are ignored. Equal counts plus every key of a
    /// found in b means the sets are identical.
    /// </summary>
    private static bool SameKeys<TKey, TValue>(
        IReadOnlyDictionary<TKey, TValue> a,
        IReadOnlyDictionary<TKey, TValue> b)
        where TKey : notnull
    {
        if (a.Count != b.Count)
        {
            return false;
        }

        foreach (var k in a.Keys)
        {
            if (!b.ContainsKey(k))
            {
                return false;
            }
        }

        return true;
    }
}
