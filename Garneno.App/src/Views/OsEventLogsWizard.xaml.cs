/*
 * Avalonia window that builds its content by loading its companion XAML markup on construction.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
 
namespace Garneno.App.Views;
 
public partial class OsEventLogsWizard : Window
{
    public OsEventLogsWizard()
    {
        InitializeComponent();
    }
 
    private void InitializeComponent() => AvaloniaXamlLoader.Load(this);
}
