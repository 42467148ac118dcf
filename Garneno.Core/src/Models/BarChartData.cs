namespace Garneno.Core.Models;

/// <summary>One labelled bar.</summary>
public sealed record BarChartItem(string Label, double Value);

/// <summary>Payload of a <see cref="ChartKind.Bar"/> chart.</summary>
public sealed record BarChartData(
    IReadOnlyList<BarChartItem> Items,
    string? XAxisLabel = null,
    string? YAxisLabel = null);
