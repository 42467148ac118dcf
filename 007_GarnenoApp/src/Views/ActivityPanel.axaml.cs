using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Garneno.App.Views;

/// <summary>
/// Code-behind for the activity panel; bindings live in the XAML.
/// </summary>
public class ActivityPanel : UserControl
{
    public ActivityPanel()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Passing false skips loading the XAML.
    /// </summary>
    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml)
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
