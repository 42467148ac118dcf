/*
 * Avalonia user-control code-behind whose constructor only loads the control's XAML-defined
 * layout.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;

namespace Garneno.App.Views.Settings;

public partial class ProviderConfigPanel : UserControl
{
    public ProviderConfigPanel()
    {
        InitializeComponent();
    }
}
