using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using Garneno.App.UpdateCheck.Install;
using Garneno.App.ViewModels;
using Garneno.App.Views;

namespace Garneno.App.Services;

/// <summary>
/// The live <see cref="IUpgradeShutdownCoordinator"/> used by the in-app upgrade.
///
/// <para>Three duties, in order:</para>
/// <list type="number">
/// <item><description><b>WIP check</b> (<see cref="CheckWorkInProgress"/>, sync): a running load,
/// exhaustive sweep or analysis blocks the upgrade with a message telling the user what to do.</description></item>
/// <item><description><b>Close gate</b> (<see cref="RequestCloseForUpgradeAsync"/>): a non-empty
/// session (sources loaded, findings, or chat messages) shows the close confirmation dialog;
/// declining returns a <see cref="UpgradeCloseDecision.Declined"/> decision.</description></item>
/// <item><description><b>Graceful shutdown</b> (<see cref="ShutdownForUpgrade"/>, on the UI
/// thread): hand off to <c>MainWindow.CloseForUpgrade()</c>.</description></item>
/// </list>
///
/// <para>Lifetime seams: the window/lifetime are RESOLVED at call time, not captured at
/// construction, so a lifetime that is not yet set when the singleton is constructed is still
/// picked up later. The <c>Func</c> accessor also keeps the static <c>Avalonia.Application.Current</c>
/// out of the unit tests.</para>
/// </summary>
internal sealed class AvaloniaUpgradeShutdownCoordinator : IUpgradeShutdownCoordinator
{
    /// <summary>
    /// A null accessor falls back to Application.Current's desktop lifetime; the accessor is
    /// invoked on every use, so a lifetime assigned after construction is still seen.
    /// </summary>
    public AvaloniaUpgradeShutdownCoordinator(Func<IClassicDesktopStyleApplicationLifetime?>? desktopAccessor = null)
    {
        _desktop = desktopAccessor ?? DefaultDesktop;
    }

    private readonly Func<IClassicDesktopStyleApplicationLifetime?> _desktop;

    /// <summary>
    /// Synchronous entry point; marshals onto the UI thread because the checks read view-model
    /// state that Avalonia binds to.
    /// </summary>
    public UpgradeCloseDecision CheckWorkInProgress() =>
        OnUiThread(CheckWorkInProgressCore);

    /// <summary>
    /// The coordinator's window/VM reads touch Avalonia UI state, so it hops to the UI thread
    /// when invoked off it.
    /// </summary>
    private static T OnUiThread<T>(Func<T> work) =>
        Dispatcher.UIThread.CheckAccess() ? work() : Dispatcher.UIThread.Invoke(work);

    /// <summary>
    /// Busy states (the user picked an action the app can't abandon) → a blocking message to act
    /// on. Null MainWindow (headless/early) → <see cref="UpgradeCloseDecision.Approved"/>:
    /// nothing to protect.
    /// </summary>
    private UpgradeCloseDecision CheckWorkInProgressCore()
    {
        // With no desktop main window or a DataContext of another type there is no session to
        // lose, so the upgrade may proceed.
        if (ResolveMainViewModel() is not { } vm)
        {
            // Headless shell (no main window) — nothing can be locked open, so the gate passes.
            return UpgradeCloseDecision.Approved;
        }

        if (vm.IsLoading)
        {
            // The exhaustive-sweep branch is checked only after loading: a running load wins.
            return UpgradeCloseDecision.Blocked(
                "A load is still running. Upgrading closes Garneno for Veeam, which would " +
                "abandon it — let the load finish (or stop it) and try again.");
        }
        // Checked before IsAnalyzing so a running sweep gets the message pointing at the Findings
        // banner's stop control.
        if (vm.FindingsPanel.IsExhaustiveRunning)
        {
            return UpgradeCloseDecision.Blocked(
                "An exhaustive analysis is running. Upgrading closes Garneno for Veeam and would " +
                "throw the sweep away — stop it from the Findings banner, or let it finish, then upgrade.");
        }
        if (vm.FindingsPanel.IsAnalyzing)
        {
            return UpgradeCloseDecision.Blocked(
                "An analysis is running. Upgrading closes Garneno for Veeam and would discard it — " +
                "wait for it to finish, then upgrade.");
        }

        return UpgradeCloseDecision.Approved;
    }

    /// <summary>
    /// Settled states (session state that would be LOST) → the familiar close confirmation, with
    /// upgrade wording. Empty session skips straight through without a dialog.
    /// </summary>
    public async Task<UpgradeCloseDecision> RequestCloseForUpgradeAsync(
        CancellationToken cancellationToken = default)
    {
        // Cancellation is honoured only before the hop to the UI thread; once the dialog is
        // showing, this token no longer stops it.
        cancellationToken.ThrowIfCancellationRequested();
        // The whole close gate runs on the UI thread: the WIP check reads VM state and resolves
        // the window to host the modal. Off-thread callers hop here first.
        if (Dispatcher.UIThread.CheckAccess())
        {
            // Already on the UI thread: continue there, since the dialog result and window state
            // must be read on it.
            return await ConfirmForUpgradeCoreAsync().ConfigureAwait(true);
        }

        // InvokeAsync with an async delegate returns the inner task's result, so the caller awaits
        // the dialog outcome and not just its scheduling.
        return await Dispatcher.UIThread.InvokeAsync(ConfirmForUpgradeCoreAsync).ConfigureAwait(false);
    }

    /// <summary>
    /// Posts to the UI thread and hands off to <c>MainWindow.CloseForUpgrade()</c>; does nothing
    /// when there is no desktop main window.
    /// </summary>
    public void ShutdownForUpgrade() =>
        Dispatcher.UIThread.Post(() =>
        {
            // Post defers the close until after the current UI work, so the caller of
            // ShutdownForUpgrade returns before the window starts closing.
            if (_desktop()?.MainWindow is MainWindow window)
            {
                window.CloseForUpgrade();
            }
        });

    /// <summary>
    /// Runs only on the UI thread; both callers of RequestCloseForUpgradeAsync route here through
    /// the dispatcher.
    /// </summary>
    private async Task<UpgradeCloseDecision> ConfirmForUpgradeCoreAsync()
    {
        // Re-check WIP first.
        var wip = CheckWorkInProgressCore();
        // Work may have started between the earlier synchronous check and this call, so a block
        // found now takes precedence over the dialog.
        if (!wip.IsApproved)
        {
            return wip;
        }
        // Any missing piece (no lifetime, no main window, foreign DataContext, empty session)
        // means nothing to confirm, so approve without prompting.
        if (_desktop() is not { MainWindow: { } window } desktop
            || window.DataContext is not MainWindowViewModel vm
            || !HasUnsavedSession(vm))
        {
            // No user state would be lost → close straight through, no dialog. Covers a
            // null main window too (no desktop lifetime → treat as empty session).
            return UpgradeCloseDecision.Approved;
        }

        // Use the MODAL OWNER, not the main window — a live modal over the shell would
        // otherwise orphan this dialog behind it.
        var modalParent = ResolveModalOwner(desktop.Windows, window);
        // Possible when every window is hidden, for example minimised to tray; asking with no
        // visible owner would show an orphaned dialog.
        if (modalParent is null)
        {
            // No visible window to host the prompt — proceed without asking.
            return UpgradeCloseDecision.Approved;
        }
        // Counts are captured now, so the dialog shows the session size at the moment it opened.
        var dialogVm = new CloseConfirmDialogViewModel(vm.CurrentSources.Count,
            vm.FindingsPanel.Findings.Count,
            vm.ChatPanel.Messages.Count);
        await new CloseConfirmDialog(dialogVm).ShowDialog(modalParent).ConfigureAwait(true);
        // A null Result (dialog closed without choosing) counts as declining, same as an explicit
        // No.
        return dialogVm.Result == true
            ? UpgradeCloseDecision.Approved
            : UpgradeCloseDecision.Declined(
                "You cancelled, so nothing was installed — the downloaded installer was deleted " +
                "and your session is untouched.");
    }

    /// <summary>
    /// Owner choice for the upgrade's modal prompts: the topmost visible and active window,
    /// otherwise the topmost visible one; -1 when none is visible. Pure + static for the tests.
    /// </summary>
    internal static int SelectModalOwnerIndex(
        IReadOnlyList<ModalOwnerCandidate> windows)
    {
        // Scans from the end because desktop.Windows lists windows in opening order, so the last
        // visible one is treated as topmost. An empty list yields -1.
        ArgumentNullException.ThrowIfNull(windows);
        // Active-first: the focused window wins; otherwise the topmost visible one.
        for (int i = windows.Count - 1; i >= 0; i--)
        {
            var w = windows[i];
            if (w.IsVisible && w.IsActive)
            {
                return i;
            }
        }
        // Second pass: no visible window is active (app unfocused), so take the last visible one.
        for (int i = windows.Count - 1; i >= 0; i--)
        {
            if (windows[i].IsVisible)
            {
                return i;
            }
        }
        return -1;
    }

    private static IClassicDesktopStyleApplicationLifetime? DefaultDesktop() =>
        Avalonia.Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime;

    private static bool HasUnsavedSession(MainWindowViewModel vm) =>
        // Loaded sources, findings and chat messages.
        vm.HasSession || vm.FindingsPanel.Findings.Count > 0 || vm.ChatPanel.Messages.Count > 0;

    /// <summary>
    /// Most recently activated/topmost visible window, with fallback to the main window when it
    /// is itself visible. Returns null when neither is visible (nothing to show over).
    /// </summary>
    private static Window? ResolveModalOwner(IReadOnlyList<Window> windows, Window mainWindow)
    {
        // Candidates are projected in the same order as windows, so the returned index maps back
        // to the same Window.
        var index = SelectModalOwnerIndex(
            windows.Select(w => new ModalOwnerCandidate(w.IsVisible, w.IsActive)).ToArray());
        if (index >= 0)
        {
            return windows[index];
        }
        // Fallback for when the main window is missing from desktop.Windows but still visible.
        return mainWindow.IsVisible ? mainWindow : null;
    }

    /// <summary>
    /// <see cref="MainWindowViewModel"/> of the current desktop's main window, or null for any
    /// non-desktop (headless/phone) lifetime.
    /// </summary>
    private MainWindowViewModel? ResolveMainViewModel() =>
        _desktop()?.MainWindow?.DataContext as MainWindowViewModel;
}
