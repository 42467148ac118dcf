/*
 * Avalonia settings view code-behind whose only work is loading its markup.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Garneno.App.Views.Settings;

public partial class StoragePage : UserControl
{
    public StoragePage()
    {
        // Builds the controls declared in the paired markup.
        InitializeComponent();
    }
}
