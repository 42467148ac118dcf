/*
 * Avalonia user control whose constructor only loads its XAML-declared layout.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Garneno.App.Views;

public partial class ActivityPanel : UserControl
{
    public ActivityPanel()
    {
        // Named child controls exist only after this call.
        InitializeComponent();
    }
}
