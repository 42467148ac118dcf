/*
 * Positional records carrying chart inputs: stacked bar segments, and table rows paired with
 * headers.
 */
namespace Garneno.Core.Models;

public sealed record StackedBarSegment(string Category, string SubCategory, long Value);

public sealed record TableChartData(IReadOnlyList<string> Headers, IReadOnlyList<IReadOnlyList<string>> Rows);
