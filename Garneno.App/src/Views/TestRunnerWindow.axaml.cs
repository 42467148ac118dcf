/*
 * Creates its own test-runner view model as the window's data context and disposes of it after the
 * window closes.
 */
using System;
using Avalonia.Controls;
using Garneno.App.ViewModels;

namespace Garneno.App.Views;

public partial class TestRunnerWindow : Window
{
    public TestRunnerWindow()
    {
        InitializeComponent();
        DataContext = new TestRunnerWindowViewModel();
    }

    protected override void OnClosed(EventArgs e)
    {
        base.OnClosed(e);
        // The type check skips disposal when the data context has been cleared or replaced with
        // another type.
        if (DataContext is TestRunnerWindowViewModel vm)
            vm.Dispose();
    }
}
