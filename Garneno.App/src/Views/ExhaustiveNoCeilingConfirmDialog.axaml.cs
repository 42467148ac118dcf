using Avalonia.Controls;
using Garneno.App.ViewModels;

namespace Garneno.App.Views;

/// <summary>Asks the run-without-a-cost-ceiling question; the confirmer reads the view model's Result after it closes.</summary>
public partial class ExhaustiveNoCeilingConfirmDialog : Window
{
    public ExhaustiveNoCeilingConfirmDialog() => InitializeComponent();

    public ExhaustiveNoCeilingConfirmDialog(ExhaustiveNoCeilingConfirmDialogViewModel viewModel)
    {
        ArgumentNullException.ThrowIfNull(viewModel);
        InitializeComponent();
        DataContext = viewModel;
        viewModel.CloseRequested += (_, _) => Close();
    }
}
