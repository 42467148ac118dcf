using Avalonia.Controls;

namespace Garneno.App.Views.Settings;

/// <summary>The AI section of the Settings dialog.</summary>
public partial class AiPage : UserControl
{
    /// <summary>
    /// InitializeComponent loads the page's declared layout; without it the page stays empty.
    /// </summary>
    public AiPage() => InitializeComponent();
}
