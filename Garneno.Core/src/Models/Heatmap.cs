/*
 * Immutable records holding heatmap cells by row and column, plus optional axis labels.
 */
namespace Garneno.Core.Models;

public sealed record HeatmapCell(string Row, string Column, double Value);

public sealed record HeatmapChartData(
    IReadOnlyList<HeatmapCell> Cells,
    string? XAxisLabel = null,
    string? YAxisLabel = null);
