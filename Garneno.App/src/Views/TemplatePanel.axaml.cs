using Avalonia.Controls;

namespace Garneno.App.Views;

public partial class TemplatePanel : UserControl
{
    public TemplatePanel()
    {
        // Loads the markup; its compiled bindings expect a TemplatePanelViewModel DataContext.
        InitializeComponent();
    }
}
