/*
 * Runs caller-supplied work on the thread pool while a modal dialog over the main window shows
 * formatted progress and offers cancellation. The work gets a token linked to the caller's token,
 * and the dialog's cancel event also trips it. Once the work finishes or throws, the dialog is
 * closed and awaited before the method returns or rethrows.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using Garneno.App.Operations;
using Garneno.App.ViewModels;
using Garneno.App.Views;

namespace Garneno.App.Services;

internal sealed class AvaloniaLongOperationPresenter : ILongOperationPresenter
{
    public async Task RunAsync<TStage>(
        string title,
        string? subjectName,
        Func<OperationProgress<TStage>, LongOperationProgressView> formatter,
        Func<IProgress<OperationProgress<TStage>>, CancellationToken, Task> work,
        CancellationToken externalCt = default) where TStage : struct, Enum
    {
        ArgumentException.ThrowIfNullOrEmpty(title);
        ArgumentNullException.ThrowIfNull(formatter);
        ArgumentNullException.ThrowIfNull(work);

        var window = (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;
        if (window is null)
        {
            // Without a main window the work runs directly, with a progress sink that discards
            // reports and only the caller's token.
            await work(new Progress<OperationProgress<TStage>>(_ => { }), externalCt).ConfigureAwait(true);
            return;
        }

        using var linked = CancellationTokenSource.CreateLinkedTokenSource(externalCt);
        var vm = new LongOperationDialogViewModel(title, subjectName);
        // Guard against the token source being disposed while a cancel is in flight.
        vm.CancelRequested += (_, _) =>
        {
            try { linked.Cancel(); } catch (ObjectDisposedException) { }
        };

        var dialog = new LongOperationDialog(vm);
        // Progress<T> captures the synchronization context current at construction, so when this
        // runs on the UI thread, formatter and Apply run there too.
        var sink = new Progress<OperationProgress<TStage>>(p => vm.Apply(formatter(p)));
        var dialogTask = dialog.ShowDialog(window);
        var operationTask = Task.Run(() => work(sink, linked.Token), CancellationToken.None);

        try
        {
            await operationTask.ConfigureAwait(true);
        }
        finally
        {
            // Close the dialog from the UI thread whether the operation completed, threw,
            // or was cancelled, so it never keeps spinning.
            Dispatcher.UIThread.Post(() =>
            {
                if (dialog.IsVisible)
                {
                    dialog.Close();
                }
            });
            // Awaiting the dialog task keeps the linked token source alive until the dialog is
            // gone; only then does the using dispose it.
            await dialogTask.ConfigureAwait(true);
        }
    }
}
