/*
 * Avalonia user control that builds its XAML-defined layout when constructed.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Garneno.App.Views.Settings;

public partial class UpdatesPage : UserControl
{
    public UpdatesPage()
    {
        InitializeComponent();
    }
}
