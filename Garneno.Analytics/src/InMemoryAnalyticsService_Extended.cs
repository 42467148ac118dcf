/*
 * Adds time histograms and top-N rankings over the dataset that LoadAsync stored in the shared
 * fields. Each public method checks its arguments on the calling thread and then runs a core loop
 * through Task.Run. Each core method copies the fields into locals once, so a scan keeps using the
 * references it started with. The line scans share PassesFilter and TemplateKey with the pivot
 * code. Entity rankings skip the line scan and sum the per-source counts kept on each entity.
 */
using System.Globalization;
using Garneno.Core.Models;

namespace Garneno.Analytics;

/// <summary>Partial companion to the Pivot surface in
/// <see cref="InMemoryAnalyticsService"/>. The core partial declares the backing
/// fields; this partial adds per-bucket histograms and top-N rankings over the same
/// filterable, severity- / template- / entity-aware dataset surface.</summary>
public sealed partial class InMemoryAnalyticsService
{
    public Task<IReadOnlyList<TimeBucket>> HistogramAsync(
        DateTimeOffset start,
        DateTimeOffset end,
        TimeSpan bucketSize,
        AnalyticsFilter? filter = null,
        CancellationToken cancellationToken = default)
    {
        // A zero or negative size would divide by zero or give a negative bucket count below.
        if (bucketSize <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(bucketSize), bucketSize, "bucketSize must be > TimeSpan.Zero");
        }

        // An empty or inverted range returns an empty list without starting a task.
        if (end <= start)
        {
            return Task.FromResult<IReadOnlyList<TimeBucket>>(Array.Empty<TimeBucket>());
        }

        // A token that is already cancelled cancels the task before HistogramCore starts.
        return Task.Run<IReadOnlyList<TimeBucket>>(() => HistogramCore(start, end, bucketSize, filter, cancellationToken), cancellationToken);
    }

    private List<TimeBucket> HistogramCore(
        DateTimeOffset start,
        DateTimeOffset end,
        TimeSpan bucketSize,
        AnalyticsFilter? filter,
        CancellationToken cancellationToken)
    {
        var snapshot = _lines;

        // Ceiling so the last bucket is partial if the range doesn't divide evenly; we keep empty buckets
        // in the output so the chart axis spacing matches what the user requested.
        var bucketCount = (int)Math.Ceiling((end - start).Ticks / (double)bucketSize.Ticks);
        // Example: a 25-minute range with 10-minute buckets gives 2.5, rounded up to 3 buckets,
        // and the third covers only 5 minutes.
        var countsByBucket = new int[bucketCount];
        // Each bucket gets its own dictionary, so severity counts never carry over from one bucket
        // to the next.
        var severityCountsByBucket = new Dictionary<Severity, int>[bucketCount];
        for (var i = 0; i < bucketCount; i++)
        {
            severityCountsByBucket[i] = new Dictionary<Severity, int>();
        }

        foreach (var line in snapshot)
        {
            cancellationToken.ThrowIfCancellationRequested();

            if (line.TimestampUtc is not { } ts)
            {
                continue;
            }

            // Inclusive start / exclusive end.
            if (ts < start || ts >= end)
            {
                continue;
            }

            if (filter != null && !PassesFilter(line, filter))
            {
                continue;
            }

            // Integer division floors the offset, so 17 minutes into a range of 10-minute buckets
            // lands in index 1.
            var index = (int)((ts - start).Ticks / bucketSize.Ticks);

            // Unsigned compare guards against an index outside the bucket array.
            if ((uint)index >= (uint)bucketCount)
            {
                continue;
            }

            countsByBucket[index]++;
            // Lines without a severity still count toward the bucket total, so a bucket's severity
            // counts can add up to less than its count.
            if (line.Severity is { } severity)
            {
                severityCountsByBucket[index][severity] =
                    severityCountsByBucket[index].GetValueOrDefault(severity) + 1;
            }
        }

        var result = new List<TimeBucket>(bucketCount);
        for (var i = 0; i < bucketCount; i++)
        {
            // Each bucket start is computed from start and the index, not by adding to the
            // previous start. The last bucket keeps the full bucketSize even when the range cuts
            // it short.
            result.Add(new TimeBucket(
                start + TimeSpan.FromTicks(bucketSize.Ticks * i),
                bucketSize,
                countsByBucket[i],
                severityCountsByBucket[i]));
        }

        return result;
    }

    public Task<IReadOnlyList<Ranking>> TopByAsync(
        RankingField field,
        int n,
        AnalyticsFilter? filter = null,
        CancellationToken cancellationToken = default)
    {
        // A zero or negative n is rejected before any work is queued.
        if (n <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(n), n, "n must be > 0");
        }

        return Task.Run(() => TopByCore(field, n, filter, cancellationToken), cancellationToken);
    }

    private IReadOnlyList<Ranking> TopByCore(
        RankingField field,
        int n,
        AnalyticsFilter? filter,
        CancellationToken cancellationToken)
    {
        var snapshot = _lines;
        var sources = _sourceNames;
        var templates = _templatePatterns;
        var entitiesByType = _entitiesByType;

        // Entity fields read straight from the entity catalogue rather than re-bucketing
        // every line.
        if (TryRankEntities(field, n, filter, entitiesByType, out var entityRanking))
        {
            // Entity fields return here even with an empty result, so they never reach the
            // line-based selector.
            return entityRanking;
        }

        // Source, Severity and Template use the same keys as the pivot selectors, so rankings and
        // pivots label values the same way.
        var keySelector = field switch
        {
            RankingField.Source => (Func<LogLine, string?>)(line => sources.TryGetValue(line.Ref.SourceId, out var name) ? name : "?"),
            RankingField.Severity => line => line.Severity?.ToString(),
            RankingField.Template => line => TemplateKey(line, templates),
            _ => throw new ArgumentOutOfRangeException(nameof(field), field, null)
        };

        var counts = new Dictionary<string, int>(StringComparer.Ordinal);

        foreach (var line in snapshot)
        {
            cancellationToken.ThrowIfCancellationRequested();

            if (filter != null && !PassesFilter(line, filter))
            {
                continue;
            }

            // Lines without a key for the requested field are skipped.
            var key = keySelector(line);
            if (key == null)
            {
                continue;
            }

            counts[key] = counts.GetValueOrDefault(key) + 1;
        }

        // Ties on count are broken by ordinal key order, which keeps the output stable from one
        // call to the next.
        var ranked = counts
            .OrderByDescending(kv => kv.Value)
            .ThenBy(kv => kv.Key, StringComparer.Ordinal)
            .Take(n)
            .ToList();

        // Pct is computed against the count we actually returned rather than the dataset
        // total.
        var returnedTotal = ranked.Sum(kv => kv.Value);

        // Example: counts A=6, B=3, C=1 with n=2 give a total of 9, so A gets 0.667 and B gets
        // 0.333, and C is left out.
        return ranked
            .Select(kv => new Ranking(kv.Key, kv.Value, returnedTotal > 0 ? (double)kv.Value / returnedTotal : 0d))
            .ToList();
    }

    /// <summary>
    /// Returns null for lines without a template id, which the pivot and ranking loops then skip.
    /// An id missing from the catalogue falls back to its invariant-culture number.
    /// </summary>
    private static string? TemplateKey(LogLine line, IReadOnlyDictionary<int, string> templatePatterns)
    {
        if (line.TemplateId is not { } id)
        {
            return null;
        }

        return templatePatterns.TryGetValue(id, out var pattern)
            ? pattern
            : id.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Hostname and Fqdn both map to the "fqdn" entity type, so they rank the same list.
    /// </summary>
    private static string? EntityTypeFor(RankingField field) => field switch
    {
        RankingField.Ipv4 => "ipv4",
        RankingField.Ipv6 => "ipv6",
        RankingField.Hostname or RankingField.Fqdn => "fqdn",
        RankingField.Email => "email",
        _ => null
    };

    /// <summary>
    /// Returns false only for non-entity fields, which tells TopByCore to scan the lines instead.
    /// An entity type with no catalogue entry gives true with an empty ranking.
    /// </summary>
    private static bool TryRankEntities(
        RankingField field,
        int n,
        AnalyticsFilter? filter,
        IReadOnlyDictionary<string, IReadOnlyList<Entity>> entitiesByType,
        out IReadOnlyList<Ranking> result)
    {
        // The out parameter has to be assigned before the early false return.
        result = null!;

        var entityType = EntityTypeFor(field);
        if (entityType == null)
        {
            return false;
        }

        // A type that is missing and a type with an empty list both give the same empty result.
        if (!entitiesByType.TryGetValue(entityType, out var entities) || entities.Count == 0)
        {
            result = Array.Empty<Ranking>();
            return true;
        }

        // Apply the source whitelist (if any) by summing the per-source counts the entity
        // persisted during analysis. Filters that use other predicates fall back to the
        // total count (no per-line plumb here).
        var ranked = entities
            .Select(e => (entity: e, count: SumPerSource(e, filter?.SourceIds)))
            .Where(t => t.count > 0)
            .OrderByDescending(t => t.count)
            .ThenBy(t => t.entity.Value, StringComparer.Ordinal)
            .Take(n)
            .ToList();

        // Entities whose whitelisted count is zero were already dropped by the Where clause.
        var returnedTotal = ranked.Sum(t => t.count);

        result = [.. ranked
            .Select(t => new Ranking(t.entity.Value, t.count, returnedTotal > 0 ? (double)t.count / returnedTotal : 0d))];
        return true;
    }

    /// <summary>
    /// With no whitelist the entity's stored total is used. An empty whitelist sums nothing and
    /// gives 0, which removes the entity from the ranking.
    /// </summary>
    private static int SumPerSource(Entity entity, IReadOnlySet<Guid>? whitelist)
    {
        if (whitelist == null)
        {
            return entity.TotalOccurrences;
        }

        var sum = 0;
        foreach (var (sourceId, count) in entity.PerSourceCounts)
        {
            if (whitelist.Contains(sourceId))
            {
                sum += count;
            }
        }

        return sum;
    }

    /// <summary>
    /// Applies every filter criterion that is set and rejects the line as soon as one fails. A
    /// criterion that is null leaves lines unrestricted.
    /// </summary>
    private static bool PassesFilter(LogLine line, AnalyticsFilter filter)
    {
        // Start is inclusive and End is exclusive. A line with no timestamp fails whenever either
        // bound is set.
        if (filter.Start is { } start && (line.TimestampUtc is not { } tsLow || tsLow < start))
        {
            return false;
        }

        if (filter.End is { } end && (line.TimestampUtc is not { } tsHigh || tsHigh >= end))
        {
            return false;
        }

        // A null SourceIds set makes the expression null, not false, so every source passes.
        if (filter.SourceIds?.Contains(line.Ref.SourceId) == false)
        {
            return false;
        }

        // A non-null but empty set rejects every line. A line without a severity fails whenever a
        // severity set is given.
        if (filter.Severities != null && (line.Severity is not { } s || !filter.Severities.Contains(s)))
        {
            return false;
        }

        if (filter.TemplateIds != null && (line.TemplateId is not { } t || !filter.TemplateIds.Contains(t)))
        {
            return false;
        }

        // An empty or null substring passes every line. Otherwise the match is ordinal and ignores
        // case.
        return string.IsNullOrEmpty(filter.TextContains)
            || line.Text.Contains(filter.TextContains, StringComparison.OrdinalIgnoreCase);
    }
}
