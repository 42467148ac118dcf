namespace Garneno.Core.Models;

/// <summary>One point of a timeline series: its bucket start (ISO 8601, UTC) and its count.</summary>
public sealed record TimelinePoint(string TimestampUtc, long Count);

/// <summary>One labelled line of a timeline chart.</summary>
public sealed record TimelineSeries(string Label, IReadOnlyList<TimelinePoint> Points);

/// <summary>Payload of a <see cref="ChartKind.Timeline"/> chart.</summary>
public sealed record TimelineChartData(
    IReadOnlyList<TimelineSeries> Series,
    string? XAxisLabel = null,
    string? YAxisLabel = null);
