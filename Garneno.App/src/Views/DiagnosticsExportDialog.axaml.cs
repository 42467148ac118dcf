using Avalonia.Controls;
using Garneno.App.ViewModels;

namespace Garneno.App.Views;

/// <summary>
/// The scrubbed-diagnostics export surface. Output side only — the user chooses a redaction
/// tier and what verbose content to include, then exports. Nothing here collects or transmits anything.
/// </summary>
public partial class DiagnosticsExportDialog : Window
{
    /// <summary>
    /// Parameterless constructor leaves DataContext unset.
    /// </summary>
    public DiagnosticsExportDialog()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Binds the dialog to the view model and closes the window whenever the view model raises
    /// CloseRequested, so Cancel and Export can end the dialog.
    /// </summary>
    public DiagnosticsExportDialog(DiagnosticsExportDialogViewModel viewModel) : this()
    {
        DataContext = viewModel;
        viewModel.CloseRequested += (_, _) => Close();
    }
}
