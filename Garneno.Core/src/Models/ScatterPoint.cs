namespace Garneno.Core.Models;

/// <summary>
/// A single point on a <see cref="ScatterChartData"/> chart.
/// </summary>
public sealed record ScatterPoint(double X, double Y, string? Label = null);
