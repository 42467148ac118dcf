using Avalonia.Controls;

namespace Garneno.App.Views;

public partial class AnalyticsPanel : UserControl
{
    /// <summary>
    /// Loads the XAML; compiled bindings expect an AnalyticsPanelViewModel DataContext.
    /// </summary>
    public AnalyticsPanel() => InitializeComponent();
}
