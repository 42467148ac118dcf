/*
 * Draws a horizontal row of square cells, one for each entry in the bound bool list, using the
 * filled brush for true entries and the absent brush for false ones. A change to any of the three
 * styled properties or to the theme variant marks the control for redraw. Each Render then
 * recomputes the cell size and position from the current bounds.
 */
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Garneno.App.Theming;

namespace Garneno.App.Views.Controls;

/// <summary>
/// Renders a heatmap strip: fills N equal-width slots, one per provider category, with
/// <see cref="FilledBrush"/> when the slot is covered and <see cref="AbsentBrush"/> when it
/// isn't. Binds <see cref="Coverage"/> to a <c>IReadOnlyList&lt;bool&gt;</c> so the control has
/// zero dependency on the Workflows layer's types.
/// </summary>
public sealed class CoverageStripControl : Control
{
    public static readonly StyledProperty<IReadOnlyList<bool>?> CoverageProperty =
        AvaloniaProperty.Register<CoverageStripControl, IReadOnlyList<bool>?>(nameof(Coverage));

    public static readonly StyledProperty<IBrush> FilledBrushProperty =
        AvaloniaProperty.Register<CoverageStripControl, IBrush>(
            nameof(FilledBrush), new SolidColorBrush(Color.FromRgb(217, 111, 67)));

    public static readonly StyledProperty<IBrush?> AbsentBrushProperty =
        AvaloniaProperty.Register<CoverageStripControl, IBrush?>(nameof(AbsentBrush));

    static CoverageStripControl()
    {
        // Without this registration, setting Coverage or either brush after the first render would
        // leave the old strip on screen.
        AffectsRender<CoverageStripControl>(CoverageProperty, FilledBrushProperty, AbsentBrushProperty);
    }

    public CoverageStripControl()
    {
        // The fallback absent brush is looked up from the theme during Render, so a theme switch
        // needs a redraw to pick up its new colour.
        ActualThemeVariantChanged += (_, _) => InvalidateVisual();
    }

    public IReadOnlyList<bool>? Coverage
    {
        get => GetValue(CoverageProperty);
        set => SetValue(CoverageProperty, value);
    }

    public IBrush FilledBrush
    {
        get => GetValue(FilledBrushProperty);
        set => SetValue(FilledBrushProperty, value);
    }

    public IBrush? AbsentBrush
    {
        get => GetValue(AbsentBrushProperty);
        set => SetValue(AbsentBrushProperty, value);
    }

    public override void Render(DrawingContext context)
    {
        var coverage = Coverage;
        if (coverage is null || coverage.Count == 0)
            return;

        // The floor of 1 keeps the cell maths positive before layout has given the control real
        // bounds.
        var width = System.Math.Max(1, Bounds.Width);
        var height = System.Math.Max(1, Bounds.Height);
        var gap = 1.5;
        // Sizes n cells and n-1 gaps to span the width exactly: a width of 100 with 8 entries
        // gives 101.5/8 - 1.5 ≈ 11.19.
        var cellWidth = (width + gap) / coverage.Count - gap;
        // After clamping, the strip can end short of the right edge or run past it.
        cellWidth = System.Math.Clamp(cellWidth, 4, 14);
        // Centres the squares vertically; this goes negative when the control is shorter than a
        // cell.
        var top = (height - cellWidth) / 2;

        var absentBrush = AbsentBrush ?? ThemeBrushes.Get("GarnenoOverlayCardBorderBrush");
        for (var i = 0; i < coverage.Count; i++)
        {
            var x = i * (cellWidth + gap);
            var brush = coverage[i] ? FilledBrush : absentBrush;
            context.FillRectangle(brush, new Rect(x, top, cellWidth, cellWidth));
        }
    }
}
