using Avalonia.Controls;

namespace Garneno.App.Views;

/// <summary>
/// Per-source timeline. The view choice shows the loaded session's tracks in one combined
/// chart (Swimlanes: a checkbox per track and a display-mode toggle), the severity histogram
/// over the per-source heatmap (Volume &amp; heatmap), or the incident cards (Incidents). The
/// layout and all bindings live in the markup.
/// </summary>
public partial class TimelinePanel : UserControl
{
    public TimelinePanel()
    {
        // Loads the compiled markup; the x:DataType compiled bindings in it expect a
        // TimelinePanelViewModel as DataContext.
        InitializeComponent();
    }
}
