/*
 * Avalonia user control whose export-diagnostics click handler runs the diagnostics export flow,
 * passing the window that hosts the control.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Garneno.App.Services.Diagnostics;

namespace Garneno.App.Views;

public partial class AuditLogPanel : UserControl
{
    public AuditLogPanel()
    {
        InitializeComponent();
    }

    private async void OnExportDiagnosticsClick(object? sender, RoutedEventArgs e)
    {
        // If the control's top level is not a Window, such as when detached, the click does
        // nothing.
        if (TopLevel.GetTopLevel(this) is Window parent)
        {
            await DiagnosticsExportFlow.RunAsync(parent).ConfigureAwait(true);
        }
    }
}
