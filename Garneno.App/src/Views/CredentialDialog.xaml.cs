/*
 * Avalonia window that binds to a credential view model and closes when it raises CloseRequested.
 */
using Avalonia.Controls;
using Garneno.App.ViewModels;

namespace Garneno.App.Views;

public partial class CredentialDialog : Window
{
    public CredentialDialog()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Chains to this() so the XAML loads before the data context is set.
    /// </summary>
    public CredentialDialog(CredentialDialogViewModel viewModel) : this()
    {
        DataContext = viewModel;
        viewModel.CloseRequested += (_, _) => Close();
    }
}
