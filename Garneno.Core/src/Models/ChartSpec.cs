namespace Garneno.Core.Models;

using System.Text.Json;

/// <summary>
/// Strongly-typed chart spec. Carries the kind, a human title and the JSON
/// payload for the chosen kind.
/// </summary>
public sealed record ChartSpec(ChartKind Kind, string Title, string DataPayload)
{
    /// <summary>Convenience factory: timeline chart serialised to JSON.</summary>
    public static ChartSpec Timeline(string title, TimelineChartData data)
    {
        // The null check runs before serialising, so a null payload fails here instead of being
        // written into DataPayload as the JSON literal null; the title is passed on unchecked.
        ArgumentNullException.ThrowIfNull(data);
        // Serialize takes the static type TimelineChartData, so members exist only on a derived
        // runtime type are not written.
        return new ChartSpec(ChartKind.Timeline, title, JsonSerializer.Serialize(data));
    }

    /// <summary>Convenience factory: bar chart serialised to JSON.</summary>
    public static ChartSpec Bar(string title, BarChartData data)
    {
        ArgumentNullException.ThrowIfNull(data);
        // Kind and payload type must stay paired: consumers pick the shape to deserialise
        // DataPayload into from Kind alone.
        return new ChartSpec(ChartKind.Bar, title, JsonSerializer.Serialize(data));
    }

    /// <summary>Convenience factory: stacked-bar chart serialised to JSON.</summary>
    public static ChartSpec StackedBar(string title, StackedBarChartData data)
    {
        ArgumentNullException.ThrowIfNull(data);
        return new ChartSpec(ChartKind.StackedBar, title, JsonSerializer.Serialize(data));
    }

    /// <summary>Convenience factory: heatmap chart serialised to JSON.</summary>
    public static ChartSpec Heatmap(string title, HeatmapChartData data)
    {
        ArgumentNullException.ThrowIfNull(data);
        return new ChartSpec(ChartKind.Heatmap, title, JsonSerializer.Serialize(data));
    }

    /// <summary>Convenience factory: scatter chart serialised to JSON.</summary>
    public static ChartSpec Scatter(string title, ScatterChartData data)
    {
        ArgumentNullException.ThrowIfNull(data);
        return new ChartSpec(ChartKind.Scatter, title, JsonSerializer.Serialize(data));
    }

    /// <summary>Convenience factory: interactive table serialised to JSON.</summary>
    public static ChartSpec Table(string title, TableChartData data)
    {
        ArgumentNullException.ThrowIfNull(data);
        // Table follows the same null-check-then-serialise pattern as the chart factories.
        return new ChartSpec(ChartKind.Table, title, JsonSerializer.Serialize(data));
    }
}
