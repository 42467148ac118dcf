using System.Collections.Generic;

namespace Garneno.Core.Models;

/// <summary>
/// Data for a dashboard stacked-bar chart.
/// Example: hourly event counts, stacked by canary.
/// </summary>
public sealed record StackedBarChartData(
    IReadOnlyList<StackedBarSegment> Segments,
    string? XAxisLabel = null,
    string? YAxisLabel = null
);
