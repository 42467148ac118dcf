using Avalonia.Controls;
using Garneno.App.ViewModels;

namespace Garneno.App.Views;

/// <summary>The "large load" question; the confirmer reads the view model's Result and DontAskAgain after it closes.</summary>
public partial class LargeLoadConfirmDialog : Window
{
    public LargeLoadConfirmDialog() => InitializeComponent();

    public LargeLoadConfirmDialog(LargeLoadConfirmDialogViewModel viewModel)
    {
        ArgumentNullException.ThrowIfNull(viewModel);
        InitializeComponent();
        DataContext = viewModel;
        viewModel.CloseRequested += (_, _) => Close();
    }
}
