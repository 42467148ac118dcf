/*
 * Asks, through a modal dialog over the main window, whether the current session may be replaced,
 * and shows counts of sources, findings and chat messages. The overload taking only the counts
 * treats the request as opening a project.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using Garneno.App.ViewModels;
using Garneno.App.Views;

namespace Garneno.App.Services;

internal sealed class AvaloniaSessionReplaceConfirmer : ISessionReplaceConfirmer
{
    public Task<bool> ConfirmReplaceAsync(
        int sourceCount,
        int findingCount,
        int chatMessageCount,
        CancellationToken ct = default)
    {
        return ConfirmReplaceAsync(
            SessionReplaceAction.OpenProject,
            sourceCount,
            findingCount,
            chatMessageCount,
            ct);
    }

    public async Task<bool> ConfirmReplaceAsync(
        SessionReplaceAction action,
        int sourceCount,
        int findingCount,
        int chatMessageCount,
        CancellationToken ct = default)
    {
        // A token that is already cancelled throws before any dialog appears; after this check the
        // token is not observed.
        ct.ThrowIfCancellationRequested();

        if (Application.Current?.ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime desktop ||
            desktop.MainWindow is not { } ownerWindow)
        {
            // No window available to host the dialog — fall through to permissive so the user
            // is not silently locked out.
            return true;
        }

        var vm = new SessionReplaceConfirmDialogViewModel(
            sourceCount,
            findingCount,
            chatMessageCount,
            action);
        var dialog = new SessionReplaceConfirmDialog(vm);

        await Dispatcher.UIThread.InvokeAsync(() => dialog.ShowDialog(ownerWindow)).ConfigureAwait(true);
        // Only an explicit true approves; a dialog closed with a null or false Result refuses the
        // replace.
        return vm.Result == true;
    }
}
