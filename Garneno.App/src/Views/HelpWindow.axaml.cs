using Avalonia.Controls;
using Garneno.App.ViewModels;

namespace Garneno.App.Views;

/// <summary>The user guide window (F1, Help Contents, About).</summary>
public partial class HelpWindow : Window
{
    public HelpWindow()
    {
        InitializeComponent();
    }

    /// <param name="topic">A chapter key (e.g. "About"); an unknown or empty key opens the first chapter.</param>
    public HelpWindow(HelpWindowViewModel viewModel, string topic)
        : this()
    {
        ArgumentNullException.ThrowIfNull(viewModel);
        viewModel.SelectedNavItem = HelpWindowViewModel.NavItems.FirstOrDefault(i => i.Key == topic)
            ?? viewModel.SelectedNavItem;
        DataContext = viewModel;
    }
}
