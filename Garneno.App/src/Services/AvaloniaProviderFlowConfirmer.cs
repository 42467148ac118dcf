/*
 * Builds confirmation text for removing a provider's API key or switching providers, and shows it
 * in a modal dialog whose primary button approves. Both public methods funnel into one helper. The
 * helper picks the active window as owner, falls back to the main window, and returns true only
 * when the dialog result is true. With no desktop lifetime or no owner, it approves without
 * asking.
 */
using System.Globalization;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using Garneno.App.ViewModels;
using Garneno.App.Views;

namespace Garneno.App.Services;

/// <summary>
/// Avalonia-backed <see cref="IProviderFlowConfirmer"/>: asks on the UI thread with a modal
/// parented to the currently active window (settings dialog when one is open, else the main
/// window). No desktop lifetime or no owner window resolves approving.
/// </summary>
internal sealed class AvaloniaProviderFlowConfirmer : IProviderFlowConfirmer
{
    private const string RemoveKeyBody =
        "The key is deleted from the OS credential vault immediately. If this is your active provider " +
        "and it needs a key, LILA's AI features turn off on the very next call — no restart — until you add " +
        "one again (an OpenAI-compatible endpoint keeps running without one). " +
        "Your logs, findings, and settings are untouched.";

    public Task<bool> ConfirmRemoveKeyAsync(string providerDisplayName, CancellationToken ct = default)
    {
        // The display name becomes the dialog's question line, and null throws before any dialog
        // is built.
        ArgumentNullException.ThrowIfNull(providerDisplayName);
        return ShowAsync(new ProviderFlowConfirmDialogViewModel(
            title: "Remove API key?",
            question: providerDisplayName,
            bodyText: RemoveKeyBody,
            primaryLabel: "Remove key"));
    }

    public Task<bool> ConfirmProviderSwitchAsync(
        string fromProviderType,
        string toProviderType,
        string foreignModelId,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(fromProviderType);
        ArgumentNullException.ThrowIfNull(toProviderType);
        ArgumentNullException.ThrowIfNull(foreignModelId);

        // Invariant culture keeps the text independent of the user's locale. For example, moving
        // from A to B with model m gives the title "Switch to B?" and the question "m stays with
        // A".
        var title = string.Create(
            CultureInfo.InvariantCulture,
            $"Switch to {toProviderType}?");
        var question = string.Create(
            CultureInfo.InvariantCulture,
            $"{foreignModelId} stays with {fromProviderType}");
        var body = string.Create(
            CultureInfo.InvariantCulture,
            $"Your current model belongs to {fromProviderType} and can't be used with {toProviderType}. " +
            $"Switching picks one of {toProviderType}'s models instead (you can change it right after). " +
            $"Your chat and findings stay put; the next AI call routes to the new provider.");

        return ShowAsync(new ProviderFlowConfirmDialogViewModel(
            title: title, question: question, bodyText: body, primaryLabel: "Switch provider"));
    }

    private static async Task<bool> ShowAsync(ProviderFlowConfirmDialogViewModel vm)
    {
        if (Avalonia.Application.Current?.ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime desktop)
        {
            return true;
        }

        // The first active window wins even when it is itself a modal, so the new dialog stacks
        // over it. MainWindow serves only when no window is active.
        var owner = desktop.Windows.FirstOrDefault(w => w.IsActive) ?? desktop.MainWindow;
        if (owner is null)
        {
            return true;
        }

        var dialog = new ProviderFlowConfirmDialog(vm);
        // The dialog is constructed before the dispatcher hop, while showing it and waiting for it
        // to close both go through the UI thread.
        await Dispatcher.UIThread.InvokeAsync(() => dialog.ShowDialog(owner)).ConfigureAwait(true);
        return vm.Result == true;
    }
}
