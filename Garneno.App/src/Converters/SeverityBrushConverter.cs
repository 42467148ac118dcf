using System;
using System.Collections.Concurrent;
using System.Globalization;

using Avalonia;
using Avalonia.Data.Converters;
using Avalonia.Media;

using Garneno.App.Theming;
using Garneno.Core.Models;

namespace Garneno.App.Converters;

/// <summary>
/// Maps a <see cref="Severity"/> to a Garneno-native theme brush for the Log Grid
/// / log-detail severity dot. A FLAT, universal mapping — the same
/// hue for the same content regardless of source, no per-source treatment — drawn
/// from the themed semantic tokens (Error / Warn / a muted Trace-grey / neutral)
/// rather than a hardcoded colourful brush.
/// </summary>
public sealed class SeverityBrushConverter : IValueConverter
{
    /// <summary>Singleton the bindings reference.</summary>
    public static SeverityBrushConverter Instance { get; } = new();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Null or a non-Severity value gets a dedicated unknown brush rather than the muted one
        // used for unlisted severities.
        if (value is not Severity severity) return ThemeBrushes.Get("GarnenoSeverityUnknownBrush");

        return severity switch
        {
            Severity.Error or Severity.Critical => ThemeBrushes.Get("GarnenoErrorForegroundBrush"),
            Severity.Warning => ThemeBrushes.Get("GarnenoWarnForegroundBrush"),
            Severity.Trace or Severity.Debug => ThemeBrushes.Get("GarnenoSeverityTraceBrush"),
            _ => ThemeBrushes.Get("GarnenoMutedTextBrush"),
        };
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        throw new NotSupportedException("Severity colours are display-only.");
    }
}
