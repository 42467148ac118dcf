using System;
using System.Globalization;

using Avalonia.Data.Converters;
using Avalonia.Media;

using Garneno.App.Theming;

namespace Garneno.App.Converters;

/// <summary>
/// Maps the <c>FileSummary.ConfidenceTier</c> string (high / medium / low) to a themed foreground
/// brush for the dashboard Accuracy band. Unrecognised values fall through to the muted-text brush.
/// </summary>
public sealed class ConfidenceTierToBrushConverter : IValueConverter
{
    /// <summary>Singleton instance the view binds via <c>Converter.Instance</c>…</summary>
    public static readonly ConfidenceTierToBrushConverter Instance = new();

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Themed lookups, not Brushes.X fallbacks.
        return (value as string) switch
        {
            "high" => ThemeBrushes.Get("GarnenoSuccessForegroundBrush"),
            "medium" => ThemeBrushes.Get("GarnenoWarnForegroundBrush"),
            "low" => ThemeBrushes.Get("GarnenoErrorForegroundBrush"),
            _ => ThemeBrushes.Get("GarnenoMutedTextBrush"),
        };
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        throw new NotSupportedException("ConfidenceTierToBrushConverter is one-way only.");
    }
}
