using Avalonia.Controls;
using Garneno.App.ViewModels;

namespace Garneno.App.Views;

/// <summary>The modal yes/no prompt of the Settings provider flows (key removal, provider switch).</summary>
public partial class ProviderFlowConfirmDialog : Window
{
    public ProviderFlowConfirmDialog()
    {
        InitializeComponent();
    }

    public ProviderFlowConfirmDialog(ProviderFlowConfirmDialogViewModel viewModel)
        : this()
    {
        ArgumentNullException.ThrowIfNull(viewModel);
        DataContext = viewModel;
        viewModel.CloseRequested += (_, _) => Close();
    }
}
