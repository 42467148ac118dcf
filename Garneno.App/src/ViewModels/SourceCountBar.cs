namespace Garneno.App.ViewModels;

/// <summary>
/// One source-count bar row: a label, its count, the bar width as a <c>0..1</c> fraction, and its
/// share in percent.
/// </summary>
public sealed record SourceCountBar(string Label, int Count, double Width01, double SharePercent);
