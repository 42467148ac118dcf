using Avalonia.Controls;
using Garneno.App.ViewModels;

namespace Garneno.App.Views;

/// <summary>
/// The Settings window: one tab per settings page over a <see cref="SettingsWindowViewModel"/>,
/// opened on the page the caller names, and closed when the view model asks.
/// </summary>
public partial class SettingsWindow : Window
{
    public SettingsWindow()
    {
        InitializeComponent();
    }

    public SettingsWindow(SettingsWindowViewModel viewModel, string? pageKey = null)
        : this()
    {
        ArgumentNullException.ThrowIfNull(viewModel);
        DataContext = viewModel;
        viewModel.CloseRequested += (_, _) => Close();
        var key = pageKey ?? viewModel.SelectedPageKey;
        foreach (var tab in PagesTabs.Items.OfType<TabItem>())
        {
            if (string.Equals(tab.Tag as string, key, StringComparison.Ordinal))
            {
                PagesTabs.SelectedItem = tab;
            }
        }
    }
}
