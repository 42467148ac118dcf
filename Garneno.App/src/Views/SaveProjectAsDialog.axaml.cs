using Avalonia.Controls;
using Garneno.App.ViewModels;

namespace Garneno.App.Views;

/// <summary>The Save As question after the path is picked: embed the logs or not.</summary>
public partial class SaveProjectAsDialog : Window
{
    public SaveProjectAsDialog()
    {
        InitializeComponent();
    }

    public SaveProjectAsDialog(SaveProjectAsDialogViewModel viewModel)
        : this()
    {
        ArgumentNullException.ThrowIfNull(viewModel);
        DataContext = viewModel;
        viewModel.Closed += (_, _) => Close();
    }
}
