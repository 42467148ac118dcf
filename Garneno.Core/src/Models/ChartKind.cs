namespace Garneno.Core.Models;

/// <summary>The shape of a <see cref="ChartSpec"/> payload.</summary>
public enum ChartKind
{
    Timeline,
    Bar,
    StackedBar,
    Heatmap,
    Scatter,
    Table,
}
