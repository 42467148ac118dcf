using Avalonia;
using Avalonia.Media;

namespace Garneno.App.Theming;

/// <summary>
/// Looks up a palette brush (App.axaml's theme dictionaries) for the theme variant in force,
/// for code that draws or converts outside a control's own resource lookup.
/// </summary>
internal static class ThemeBrushes
{
    /// <summary>The brush under <paramref name="key"/>, or a transparent brush when the key is unknown.</summary>
    public static IBrush Get(string key)
    {
        if (Application.Current is { } app
            && app.TryGetResource(key, app.ActualThemeVariant, out var value)
            && value is IBrush brush)
        {
            return brush;
        }

        return Brushes.Transparent;
    }
}
