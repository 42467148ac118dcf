/*
 * Holds a read-only list of scatter points plus optional labels for both axes.
 */
namespace Garneno.Core.Models;

public sealed record ScatterChartData(
    IReadOnlyList<ScatterPoint> Points,
    string? XAxisLabel = null,
    string? YAxisLabel = null);
