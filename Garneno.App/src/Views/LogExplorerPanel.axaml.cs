/*
 * Code-behind for the log explorer panel, turning its view model's requests into UI actions. When
 * the DataContext becomes the view model, the panel subscribes to its explain and scroll requests.
 * Scroll requests go to whichever list or grid matches the active display mode. Explain requests
 * open a dialog, which a configured provider fills asynchronously, or show an error when no
 * provider is set.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using Garneno.App.Services;
using Garneno.App.ViewModels;

namespace Garneno.App.Views;

public partial class LogExplorerPanel : UserControl
{
    public LogExplorerPanel()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Programmatic focus for the filter / query box. Posted to the
    /// UI thread at input priority so Avalonia's focus management is
    /// in a settled state.
    /// </summary>
    public void FocusSearchBox()
    {
        Dispatcher.UIThread.Post(() =>
        {
            SearchBox.Focus();
        }, DispatcherPriority.Input);
    }

    private void OnJumpToTimeKeyDown(object? sender, KeyEventArgs e)
    {
        if (DataContext is not LogExplorerPanelViewModel vm)
        {
            return;
        }
        // Only Enter runs the jump; marking it handled keeps the key from being processed further
        // up the tree.
        if (e.Key == Key.Return)
        {
            vm.JumpToTimeCommand.Execute(null);
            e.Handled = true;
        }
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        if (DataContext is LogExplorerPanelViewModel vm)
        {
            // Unsubscribe first so re-binding the same panel doesn't
            // stack up duplicate handlers.
            vm.ExplainRequested -= OnExplainRequested;
            vm.ExplainRequested += OnExplainRequested;

            vm.ScrollToRowRequested -= OnScrollToRowRequested;
            vm.ScrollToRowRequested += OnScrollToRowRequested;
        }
    }

    private void OnScrollToRowRequested(object? sender, ScrollToRowRequestedEventArgs e)
    {
        if (DataContext is not LogExplorerPanelViewModel vm)
        {
            return;
        }

        // Modes are checked in this order, and if none is set the request is ignored.
        if (vm.IsTabularMode)
        {
            // A null column scrolls the row into view without targeting any particular column.
            TabularLinesGrid.ScrollIntoView(e.Row, null);
        }
        else if (vm.IsRawMode)
        {
            RawLinesList.ScrollIntoView(e.Row);
        }
        else if (vm.IsFilteredMode)
        {
            FilteredLinesList.ScrollIntoView(e.Row);
        }
        else if (vm.IsInterleavedMode)
        {
            InterleavedLinesList.ScrollIntoView(e.Row);
        }
    }

    private async void OnExplainRequested(object? sender, ExplainRequestedEventArgs e)
    {
        var context = e.Context;

        var provider = ExplainEventDialog.GetConfiguredProvider();
        // With no provider, the dialog opens already showing the error, with loading off and no
        // explainer created.
        if (provider is null)
        {
            var noConfigVm = new ExplainEventDialogViewModel(context);
            noConfigVm.ProviderName = "(not configured)";
            noConfigVm.Error = "No LLM provider configured. Open Settings and set a provider before using Explain-this-event.";
            noConfigVm.IsLoading = false;

            var noConfigDialog = new ExplainEventDialog { DataContext = noConfigVm };
            var host = TopLevel.GetTopLevel(this) as Window;
            // The dialog is modal only when hosted in a visible Window; otherwise it opens
            // non-modally.
            if (host is not null && host.IsVisible)
            {
                await noConfigDialog.ShowDialog(host);
            }
            else
            {
                noConfigDialog.Show();
            }
            return;
        }

        var explainer = new LogLineExplainer(provider);
        var dialogVm = new ExplainEventDialogViewModel(context);
        dialogVm.ProviderName = provider.ProviderName;

        var dialog = new ExplainEventDialog { DataContext = dialogVm };

        var ownerWindow = TopLevel.GetTopLevel(this) as Window;
        Task showTask;
        if (ownerWindow is not null && ownerWindow.IsVisible)
        {
            // The ShowDialog task is kept rather than awaited here, so the explanation request
            // runs while the dialog is open; awaiting first would delay it until the dialog
            // closed.
            showTask = dialog.ShowDialog(ownerWindow);
        }
        else
        {
            dialog.Show();
            showTask = Task.CompletedTask;
        }

        var inflightExplain = FillExplanationAsync(explainer, context, dialogVm);

        // The handler finishes only when the dialog has closed and the explanation has settled,
        // whichever comes last.
        await Task.WhenAll(showTask, inflightExplain);
    }

    /// <summary>
    /// Writes either the result or an error message into the dialog's view model; exceptions from
    /// the explainer are caught here, so the returned task does not fault from them.
    /// </summary>
    private static async Task FillExplanationAsync(
        ILogLineExplainer explainer,
        EventExplainContext context,
        ExplainEventDialogViewModel dialogVm)
    {
        try
        {
            var result = await explainer.ExplainAsync(context);
            dialogVm.SetExplanation(result);
        }
        catch (Exception ex)
        {
            dialogVm.SetError($"Explain failed: {ex.Message}");
        }
    }
}
