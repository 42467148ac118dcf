/*
 * Decides whether an import of many or large files may go ahead, and asks with a modal dialog only
 * when settings enable confirmation and a threshold is reached. Every path that skips the dialog
 * approves. A yes answer with "don't ask again" ticked saves settings with confirmation turned
 * off.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using Garneno.App.ViewModels;
using Garneno.App.Views;
using Garneno.Storage.Memory;
using Garneno.Storage.Settings;

namespace Garneno.App.Services;

internal sealed class AvaloniaLargeLoadConfirmer : ILargeLoadConfirmer
{
    private readonly ISettingsStore _settingsStore;
    private readonly IMemoryBudgetProvider _budgetProvider;

    public AvaloniaLargeLoadConfirmer(ISettingsStore settingsStore, IMemoryBudgetProvider budgetProvider)
    {
        _settingsStore = settingsStore;
        _budgetProvider = budgetProvider;
    }

    public async Task<bool> ConfirmAsync(int fileCount, long totalBytes, CancellationToken ct = default)
    {
        if (fileCount <= 0)
        {
            return true;
        }

        var settings = await _settingsStore.LoadAsync(ct).ConfigureAwait(true);
        if (!settings.ConfirmLargeLoads)
        {
            return true;
        }

        // Either threshold alone triggers the prompt, and both comparisons are inclusive: with a
        // file threshold of 100, exactly 100 files asks.
        var countHit = fileCount >= settings.LargeLoadFileCountThreshold;
        var bytesHit = totalBytes >= settings.LargeLoadTotalBytesThreshold;
        if (!countHit && !bytesHit)
        {
            return true;
        }

        var window = (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;
        if (window is null)
        {
            // No owning window to parent the dialog on — fall through to permissive so
            // import still proceeds.
            return true;
        }

        var vm = new LargeLoadConfirmDialogViewModel(fileCount, totalBytes, _budgetProvider.Current);
        // The dialog is created and shown through the UI dispatcher, so the confirmer can be
        // called from a background thread.
        await Dispatcher.UIThread.InvokeAsync(() => new LargeLoadConfirmDialog(vm).ShowDialog(window)).ConfigureAwait(true);

        // Anything other than an explicit true, including a null Result, counts as a refusal.
        var result = vm.Result == true;
        if (result && vm.DontAskAgain)
        {
            // The settings read before the dialog are copied with one property changed, so only
            // that flag differs from what was loaded.
            var updated = settings with { ConfirmLargeLoads = false };
            await _settingsStore.SaveAsync(updated, ct).ConfigureAwait(true);
        }

        return result;
    }
}
