/*
 * Code-behind for the Veeam settings page that only loads its markup.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;

namespace Garneno.App.Views.Settings;

public partial class VeeamPage : UserControl
{
    public VeeamPage()
    {
        InitializeComponent();
    }
}
