using Avalonia.Controls;
using Garneno.App.ViewModels;

namespace Garneno.App.Views;

/// <summary>Picks the exhaustive run's model; the confirmer reads the view model's Result and SelectedModelId after it closes.</summary>
public partial class ExhaustiveModelPickerDialog : Window
{
    public ExhaustiveModelPickerDialog() => InitializeComponent();

    public ExhaustiveModelPickerDialog(ExhaustiveModelPickerDialogViewModel viewModel)
    {
        ArgumentNullException.ThrowIfNull(viewModel);
        InitializeComponent();
        DataContext = viewModel;
        viewModel.CloseRequested += (_, _) => Close();
    }
}
