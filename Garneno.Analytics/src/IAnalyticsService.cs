using System.Threading.Tasks;
using Garneno.Core.Models;

namespace Garneno.Analytics;

/// <summary>
/// Surface area used to drive analytics over loaded log lines.
/// </summary>
public interface IAnalyticsService
{
    /// <summary>
    /// Load a batch of records into the analytics tier. <paramref name="templates"/> and
    /// <paramref name="entities"/> are optional.
    /// </summary>
    System.Threading.Tasks.Task LoadAsync(
        System.Collections.Generic.IReadOnlyList<LogLine> lines,
        System.Collections.Generic.IReadOnlyList<LogSource> sources,
        System.Collections.Generic.IReadOnlyList<Template>? templates = null,
        System.Collections.Generic.IReadOnlyList<Entity>? entities = null,
        System.Threading.CancellationToken cancellationToken = default);

    /// <summary>
    /// Bucket lines into <paramref name="bucketSize"/> windows between
    /// <paramref name="start"/> and <paramref name="end"/> and return per-bucket totals
    /// (and a per-severity breakdown).
    /// </summary>
    System.Threading.Tasks.Task<System.Collections.Generic.IReadOnlyList<TimeBucket>> HistogramAsync(
        System.DateTimeOffset start,
        System.DateTimeOffset end,
        System.TimeSpan bucketSize,
        AnalyticsFilter? filter = null,
        System.Threading.CancellationToken cancellationToken = default);

    /// <summary>
    /// Top <paramref name="n"/> by item count for the named field.
    /// </summary>
    System.Threading.Tasks.Task<System.Collections.Generic.IReadOnlyList<Ranking>> TopByAsync(
        RankingField field,
        int n,
        AnalyticsFilter? filter = null,
        System.Threading.CancellationToken cancellationToken = default);

    /// <summary>
    /// Advanced: execute an arbitrary SQL statement against the configured tier.
    /// </summary>
    System.Threading.Tasks.Task<SqlResult> RawSqlAsync(
        string sql,
        System.Threading.CancellationToken cancellationToken = default);

    /// <summary>
    /// Crosstab of counts. Caller picks the row field and the column field.
    /// </summary>
    System.Threading.Tasks.Task<PivotResult> PivotAsync(
        PivotField rowField,
        PivotField colField,
        AnalyticsFilter? filter = null,
        System.Threading.CancellationToken cancellationToken = default);
}

/// <summary>Fields available for rankings.</summary>
public enum RankingField
{
    /// <summary>
    /// Ranking fields cover extracted entity kinds (Ipv4 through Email), which pivots do not offer.
    /// </summary>
    Source,
    Template,
    Severity,
    Hostname,
    Ipv4,
    Ipv6,
    Fqdn,
    Email
}

/// <summary>Fields available for both pivot axes.</summary>
public enum PivotField
{
    /// <summary>
    /// Pivot axes are limited to these five, so the entity kinds available for ranking cannot be
    /// crossed here.
    /// </summary>
    Source,
    Template,
    Severity,
    /// <summary>
    /// The two bucket members let time serve as either axis, by hour or by day, alongside the
    /// categorical fields.
    /// </summary>
    BucketHour,
    BucketDay
}
