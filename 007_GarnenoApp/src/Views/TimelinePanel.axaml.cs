using Avalonia.Controls;

namespace Garneno.App.Views;

/// <summary>
/// Per-source timeline. Renders the loaded session's tracks either in one combined
/// chart (with a checkbox per track and a display-mode toggle) or split across two
/// charts, plus a list of incident cards under the charts. The layout and all
/// bindings live in the markup.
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
