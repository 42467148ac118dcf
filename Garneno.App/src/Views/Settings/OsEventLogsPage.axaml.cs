using Avalonia.Controls;

namespace Garneno.App.Views.Settings;

/// <summary>
/// Settings page for the OS event-log analysis wizard defaults. Its controls
/// bind to the page's data context.
/// </summary>
public partial class OsEventLogsPage : UserControl
{
    public OsEventLogsPage()
    {
        // Loads the AXAML layout; its compiled bindings expect an OsEventLogsSettingsViewModel
        // data context.
        InitializeComponent();
    }
}
