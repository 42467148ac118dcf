using Avalonia.Controls;

namespace Garneno.App.Views;

public partial class SyslogMonitorPanel : UserControl
{
    public SyslogMonitorPanel()
    {
        InitializeComponent();
        AttachedToVisualTree += OnAttached;
        DetachedFromVisualTree += OnDetached;
    }

    /// <summary>
    /// async void is required by the event signature; AttachAsync runs each time the panel enters
    /// the visual tree, so re-attaching after a detach runs it again.
    /// </summary>
    private async void OnAttached(object? sender, Avalonia.VisualTreeAttachmentEventArgs e)
    {
        if (DataContext is ViewModels.SyslogMonitorPanelViewModel vm)
            await vm.AttachAsync();
    }

    /// <summary>
    /// In the main window the panel enters the visual tree before its DataContext binding resolves,
    /// so the view model is attached when it arrives as well.
    /// </summary>
    protected override void OnDataContextChanged(System.EventArgs e)
    {
        base.OnDataContextChanged(e);
        if (VisualRoot is not null && DataContext is ViewModels.SyslogMonitorPanelViewModel vm)
            _ = vm.AttachAsync();
    }

    /// <summary>
    /// Detach pairs with AttachAsync and is skipped when DataContext is not the syslog view model.
    /// </summary>
    private void OnDetached(object? sender, Avalonia.VisualTreeAttachmentEventArgs e)
    {
        if (DataContext is ViewModels.SyslogMonitorPanelViewModel vm)
            vm.Detach();
    }
}
