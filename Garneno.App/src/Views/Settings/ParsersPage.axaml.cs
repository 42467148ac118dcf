/*
 * Avalonia user control whose layout is defined in paired XAML markup.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Garneno.App.Views.Settings;

public partial class ParsersPage : UserControl
{
    public ParsersPage()
    {
        // Loads that markup; named controls exist only after this call.
        InitializeComponent();
    }
}
