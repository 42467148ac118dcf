/*
 * Code-behind for an Avalonia user control with no logic of its own.
 */
using Avalonia.Controls;

namespace Garneno.App.Views;

public partial class ConfigTreeView : UserControl
{
    /// <summary>
    /// Loads the paired AXAML markup; skipping it leaves the control empty.
    /// </summary>
    public ConfigTreeView() => InitializeComponent();
}
