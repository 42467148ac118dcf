using Avalonia.Controls;
using Avalonia.Interactivity;
using Garneno.App.Services;
using Garneno.App.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace Garneno.App.Views;

/// <summary>
/// Modal dialog that shows the full detail of one parser warning: the
/// parser-emitted message, the raw log line(s), and the file. The section a
/// warning appears under truncates the message for readability; this dialog
/// exists so that nothing is ever hidden - the complete text is selectable and
/// copyable here.
///
/// Responsibility: frame the warning for reading and copying. Nothing
/// persists; closing forgets everything.
/// </summary>
public partial class WarningDetailDialog : Window
{
    /// <summary>
    /// Used when no service provider is available, or when it does not
    /// provide a raw-log viewer launcher.
    /// </summary>
    private PopOutViewerLauncher? _fallbackViewerLauncher;

    /// <summary>XAML/runtime parameterless activation.</summary>
    public WarningDetailDialog() => InitializeComponent();

    /// <summary>Wires the dialog to its view-model and to close requests.</summary>
    public WarningDetailDialog(WarningDetailDialogViewModel viewModel)
    {
        ArgumentNullException.ThrowIfNull(viewModel);
        InitializeComponent();
        DataContext = viewModel;
        viewModel.CloseRequested += (_, _) => Close();
    }

    // ---------------------------- Events -------------------------------- //

    /// <summary>
    /// Click on a context row's Open action: launches the raw-log viewer for
    /// that row's file and closes this dialog. The viewer is an independent
    /// window - closing the dialog leaves the viewer open.
    /// PrepareOpen does every validity check (row present, path non-empty,
    /// file still on disk); the single remaining null check here narrows the
    /// IsVisible-gated button's sender to the activated row.
    /// </summary>
    private void OnOpenRowClick(object? sender, RoutedEventArgs e)
    {
        // Clicks whose sender is not bound to a row, or that arrive before the view-model is set,
        // are ignored.
        if (sender is not Control { DataContext: WarningDetailRow row }
            || DataContext is not WarningDetailDialogViewModel)
        {
            return;
        }

        // A null request means the row cannot be opened, for example when its file is no longer on
        // disk. The dialog then stays open and nothing launches.
        var request = WarningDetailDialogViewModel.PrepareOpen(row, File.Exists);
        if (request is null)
        {
            return;
        }

        // A launcher from the service provider takes precedence. The fallback is created on first
        // need and reused for later clicks on this dialog.
        var launcher = Program.Services?.GetService<IRawLogViewerLauncher>()
            ?? (_fallbackViewerLauncher ??= new PopOutViewerLauncher());

        // The dialog closes before the viewer opens. The viewer is an independent window, so it
        // stays open afterwards.
        Close();
        launcher.Open(request);
    }
}
