/*
 * Shows a window bound to the given confirmation view model, which the window closes itself in
 * response to when the view model raises CloseRequested.
 */
namespace Garneno.App.Views;

public partial class CloseConfirmDialog : Avalonia.Controls.Window
{
    public CloseConfirmDialog()
    {
        InitializeComponent();
    }

    public CloseConfirmDialog(ViewModels.CloseConfirmDialogViewModel viewModel)
    {
        ArgumentNullException.ThrowIfNull(viewModel);
        InitializeComponent();
        DataContext = viewModel;
        // The handler ignores the event arguments, so any CloseRequested raise closes the window.
        viewModel.CloseRequested += (_, _) => Close();
    }
}
