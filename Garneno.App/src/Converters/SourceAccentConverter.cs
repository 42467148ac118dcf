using System;
using System.Collections.Concurrent;
using System.Globalization;

using Avalonia;
using Avalonia.Data.Converters;
using Avalonia.Media;

using Garneno.App.Theming;

namespace Garneno.App.Converters;

/// <summary>
/// Maps a stable per-source accent index to a SEMANTIC theme-palette brush key
/// (SourceAccentN), read live through Garneno's own dynamic context resources (this moved
/// off a third-party theme binding). Semantic keys (not
/// hardcoded colors) keep every theme legible.
/// </summary>
public sealed class SourceAccentConverter : IValueConverter
{
    public static SourceAccentConverter Instance { get; } = new();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // A non-int, including null, renders no accent at all.
        if (value is not int index) return global::Avalonia.Media.Brushes.Transparent;
        string[] keys = PaletteKeys.SourceAccentBrushes;
        // Widened to long so the negation path cannot overflow; with 8 keys, index -3 gives ((-3 %
        // 8) + 8) % 8 = 5.
        int i = (int)(((long)index % keys.Length + keys.Length) % keys.Length); // non-negative modulo
        return ThemeBrushes.Get(keys[i]);
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException("Source accents are display-only.");
}
