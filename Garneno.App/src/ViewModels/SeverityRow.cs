namespace Garneno.App.ViewModels;

/// <summary>
/// One row in a severity breakdown — a severity bucket with its count, its share of the total and
/// the bar's color, carried as a hex string rather than a SkiaSharp color.
/// </summary>
/// <param name="Name">The bucket's display name.</param>
/// <param name="Count">Findings in this bucket.</param>
/// <param name="Percentage">This bucket's share of all findings, <c>0..100</c>.</param>
/// <param name="ColorHex">The bar's color as a "#RRGGBB" string.</param>
public sealed record SeverityRow(string Name, int Count, double Percentage, string ColorHex);
