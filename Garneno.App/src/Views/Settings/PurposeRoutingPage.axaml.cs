/*
 * Code-behind for a settings user control whose layout is defined in markup.
 */
using Avalonia.Controls;

namespace Garneno.App.Views.Settings;

public partial class PurposeRoutingPage : UserControl
{
    public PurposeRoutingPage()
    {
        // Loads the paired markup, so named controls exist only after this call.
        InitializeComponent();
    }
}
