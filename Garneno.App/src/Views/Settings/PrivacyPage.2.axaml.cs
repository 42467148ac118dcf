/*
 * Builds a user control whose whole content comes from its XAML markup.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Garneno.App.Views.Settings;

public partial class PrivacyPage : UserControl
{
    public PrivacyPage()
    {
        // Loads the paired XAML into this instance; without it the control shows nothing.
        AvaloniaXamlLoader.Load(this);
    }
}
