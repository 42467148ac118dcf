using Avalonia.Controls;
using Garneno.App.ViewModels;

namespace Garneno.App.Views;

/// <summary>The export dialog's "Report Details…" editor: title, executive summary, engagement and
/// author identity. Cancel rolls the fields back to what they held when the dialog opened.</summary>
public partial class ReportBuilderDialog : Window
{
    public ReportBuilderDialog()
    {
        InitializeComponent();
    }

    public ReportBuilderDialog(ReportBuilderDialogViewModel viewModel)
        : this()
    {
        ArgumentNullException.ThrowIfNull(viewModel);
        viewModel.BeginEdit();
        DataContext = viewModel;
        viewModel.CloseRequested += (_, _) => Close();
    }
}
