using Avalonia.Controls;

namespace Garneno.App.Views;

/// <summary>
/// The network-flows tab; its bindings expect a PcapFlowsPanelViewModel as DataContext.
/// </summary>
public partial class PcapFlowsPanel : UserControl
{
    public PcapFlowsPanel() => InitializeComponent();
}
