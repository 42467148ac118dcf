using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Media;
using Garneno.App.Theming;
using Garneno.App.ViewModels;
using Garneno.App.Viewer;

namespace Garneno.App.Behaviors;

// AXAML-bindable inline highlighting for the log viewer: binds a collection of ViewerLineRun records
// (from the view model) into a TextBlock's Inlines — hit runs get the theme search-hit brush, the
// current hit a stronger one. Theme is re-read on ActualThemeVariantChanged, not cached, so the
// brushes follow every theme switch.
public static class InlineRunsBehavior
{
    public static readonly AttachedProperty<IReadOnlyList<ViewerLineRun>?> RunsProperty =
        AvaloniaProperty.RegisterAttached<TextBlock, IReadOnlyList<ViewerLineRun>?>(
            "Runs", typeof(InlineRunsBehavior));

    private static readonly AttachedProperty<bool> IsHookedProperty =
        AvaloniaProperty.RegisterAttached<TextBlock, bool>("IsHooked", typeof(InlineRunsBehavior));

    static InlineRunsBehavior() =>
        RunsProperty.Changed.AddClassHandler<TextBlock>(OnRunsChanged);

    public static IReadOnlyList<ViewerLineRun>? GetRuns(TextBlock element)
    {
        ArgumentNullException.ThrowIfNull(element);
        return element.GetValue(RunsProperty);
    }

    public static void SetRuns(TextBlock element, IReadOnlyList<ViewerLineRun>? value)
    {
        ArgumentNullException.ThrowIfNull(element);
        element.SetValue(RunsProperty, value);
    }

    private static void OnRunsChanged(TextBlock target, AvaloniaPropertyChangedEventArgs args)
    {
        // The flag makes the theme handler attach once per TextBlock; without it every Runs change
        // would add another handler and re-apply repeatedly on each theme switch.
        if (!target.GetValue(IsHookedProperty))
        {
            target.SetValue(IsHookedProperty, true);
            target.ActualThemeVariantChanged += (s, _) =>
            {
                // Re-reads Runs at switch time so the current value is repainted, not the one
                // captured when the handler was attached.
                if (s is TextBlock b)
                    Apply(b, GetRuns(b));
            };
        }
        Apply(target, args.NewValue as IReadOnlyList<ViewerLineRun>);
    }

    private static void Apply(TextBlock target, IReadOnlyList<ViewerLineRun>? runs)
    {
        // Null or empty runs clear any earlier highlighting and create no Inlines collection.
        if (runs == null || runs.Count == 0)
        {
            target.Inlines?.Clear();
            return;
        }
        // Both brushes are looked up on every apply, so a theme switch picks up the new variant's
        // colours.
        var brush = ThemeBrushes.Get("GarnenoSearchHitBrush");
        var currentBrush = ThemeBrushes.Get("GarnenoSearchHitCurrentBrush");
        var inlines = target.Inlines ??= [];
        inlines.Clear();
        foreach (var run in runs)
        {
            var r = new Run(run.Text);
            // IsCurrentHit only counts on a hit run; a non-hit run keeps the default background.
            if (run.IsHit)
                r.Background = run.IsCurrentHit ? currentBrush : brush;
            inlines.Add(r);
        }
    }
}
