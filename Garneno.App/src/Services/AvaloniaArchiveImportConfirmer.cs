using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Garneno.App.ViewModels;
using Garneno.App.Views;
using Garneno.Storage.Settings;

namespace Garneno.App.Services;

// Confirmation dialog before archives are extracted. If the operator ticks
// "don't ask again" we persist that and skip the prompt next time.
internal sealed class AvaloniaArchiveImportConfirmer : IArchiveImportConfirmer
{
    private readonly ISettingsStore _settingsStore;

    public AvaloniaArchiveImportConfirmer(ISettingsStore settingsStore)
    {
        _settingsStore = settingsStore;
    }

    public async Task<bool> ConfirmAsync(
        IReadOnlyList<string> archivePaths,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(archivePaths);

        // An empty list needs no extraction prompt, so it counts as confirmed without loading
        // settings or showing a dialog.
        if (archivePaths.Count == 0) return true;

        var settings = await _settingsStore.LoadAsync(ct).ConfigureAwait(true);
        if (settings.TsfAutoExtractConfirmed)
        {
            // Operator already confirmed; proceed without modal.
            return true;
        }

        if (Application.Current?.ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime { MainWindow: { } owner })
        {
            // No window — likely a headless test. Proceed.
            return true;
        }

        var vm = new ArchiveImportConfirmDialogViewModel(archivePaths);

        // The dialog is created and shown on the UI thread. It sets vm.Result and vm.DontAskAgain;
        // both are read only after ShowDialog has completed.
        await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() => new ArchiveImportConfirmDialog(vm).ShowDialog(owner)).ConfigureAwait(true);

        var confirmed = vm.Result == true;
        // Only an accepted dialog with the box ticked is persisted; cancelling never stores the
        // flag, even when the box was ticked.
        if (confirmed && vm.DontAskAgain)
        {
            // Built from the copy loaded above, so the saved record keeps every other setting as
            // it was then loaded.
            var updated = settings with { TsfAutoExtractConfirmed = true };
            await _settingsStore.SaveAsync(updated, ct).ConfigureAwait(true);
        }

        return confirmed;
    }
}
