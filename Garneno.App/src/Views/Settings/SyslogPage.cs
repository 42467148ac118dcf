namespace Garneno.App.Views.Settings;

using Avalonia.Controls;

/// <summary>"Syslog" settings page: enable the listener, pick UDP/TCP ports, and tune the capture spool.</summary>
public partial class SyslogPage : UserControl
{
    public SyslogPage()
    {
        // Loads the AXAML layout; controls and bindings to SettingsViewModel exist only after
        // this.
        this.InitializeComponent();
    }
}
