using Avalonia.Controls;
using Garneno.App.ViewModels;

namespace Garneno.App.Views;

/// <summary>The first-run setup prompt; its dialog result is whether a key was saved.</summary>
public partial class FirstRunWizard : Window
{
    public FirstRunWizard()
    {
        InitializeComponent();
    }

    public FirstRunWizard(FirstRunWizardViewModel viewModel)
        : this()
    {
        ArgumentNullException.ThrowIfNull(viewModel);
        DataContext = viewModel;
        viewModel.Closed += (_, e) => Close(e.Saved);
        Opened += async (_, _) => await viewModel.LoadAsync().ConfigureAwait(true);
    }
}
