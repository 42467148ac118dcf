using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Garneno.App.ViewModels;

namespace Garneno.App.Views;

/// <summary>
/// Modal that asks the user whether to restore the unfinished session from a
/// previous run before starting a new session. The caller hands in a
/// RestoreSessionDialogViewModel; the dialog wires CloseRequested to Close()
/// so the parent's dialog call resolves.
/// </summary>
public partial class RestoreSessionDialog : Window
{
    /// <summary>
    /// Parameterless constructor for the XAML loader and designer; no view model is attached.
    /// </summary>
    public RestoreSessionDialog() => InitializeComponent();

    public RestoreSessionDialog(RestoreSessionDialogViewModel viewModel)
    {
        System.ArgumentNullException.ThrowIfNull(viewModel);
        InitializeComponent();
        DataContext = viewModel;
        // Closing only through this event lets the parent's awaited dialog call resolve once the
        // view model has picked restore or discard.
        viewModel.CloseRequested += (_, _) => Close();
    }
}
