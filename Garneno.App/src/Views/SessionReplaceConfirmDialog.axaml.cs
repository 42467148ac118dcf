using Avalonia.Controls;
using Garneno.App.ViewModels;

namespace Garneno.App.Views;

/// <summary>Asks the session-replace question; the confirmer reads the view model's Result after it closes.</summary>
public partial class SessionReplaceConfirmDialog : Window
{
    public SessionReplaceConfirmDialog() => InitializeComponent();

    public SessionReplaceConfirmDialog(SessionReplaceConfirmDialogViewModel viewModel)
    {
        ArgumentNullException.ThrowIfNull(viewModel);
        InitializeComponent();
        DataContext = viewModel;
        viewModel.CloseRequested += (_, _) => Close();
    }
}
