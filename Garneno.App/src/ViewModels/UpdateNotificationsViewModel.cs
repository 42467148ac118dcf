using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Garneno.App.Services;
using Garneno.App.UpdateCheck;
using Garneno.App.UpdateCheck.Install;
using Garneno.Storage.Settings;

using Microsoft.Extensions.Logging;

using NordeRix.Argus;

namespace Garneno.App.ViewModels;

/// <summary>
/// Settings-page state for the Update &amp; Notifications card, plus the
/// "update toast" surface raised when a newer release is found.
/// </summary>
public sealed partial class UpdateNotificationsViewModel : ObservableObject
{
    private const string NeverChecked = "Never";
    /// <summary>
    /// The zzz specifier shows the local UTC offset next to the time.
    /// </summary>
    private const string LastCheckedFormat = "yyyy-MM-dd HH:mm zzz";
    private readonly ISettingsStore _settingsStore;
    private readonly UpdateCheckService _updateCheckService;
    private readonly ILogger<UpdateNotificationsViewModel> _logger;
    private readonly TimeProvider _time;
    private DateTimeOffset? _lastCheckUtc;
    private bool _manualBypassPending;
    private string _lastFoundVersion = string.Empty;

    public UpgradeViewModel Upgrade { get; }

    /// <summary>
    /// Raised when the user elects "Open settings" from the disclosure
    /// popup. The view-model doesn't know how to switch the settings
    /// pane's TabItem — the surrounding view binds this to do it upward.
    /// </summary>
    public event EventHandler? OpenUpdateSettingsRequested;

    public UpdateNotificationsViewModel(
        ISettingsStore settingsStore,
        UpdateCheckService updateCheckService,
        ILogger<UpdateNotificationsViewModel> logger,
        TimeProvider? timeProvider = null,
        IUpgradeService? upgradeService = null,
        IClipboardService? clipboard = null)
    {
        // The settings store and logger are required. The check, upgrade and clipboard services
        // may be null.
        ArgumentNullException.ThrowIfNull(settingsStore);
        ArgumentNullException.ThrowIfNull(logger);
        _settingsStore = settingsStore;
        _updateCheckService = updateCheckService;
        _logger = logger;
        // MarkCheckedNow stamps from this clock, which falls back to the system clock.
        _time = timeProvider ?? TimeProvider.System;
        // The upgrade view-model is always created, even when its services are null.
        Upgrade = new UpgradeViewModel(upgradeService, clipboard);
        // The service is optional. Without it, no toast is ever raised, and a manual check only
        // reports that the service is unavailable.
        if (_updateCheckService is not null)
        {
            _updateCheckService.UpdateAvailable += OnUpdateAvailable;
        }
    }

    [ObservableProperty]
    private bool _isDisclosureVisible;

    // ── Update toast surface ──────────────────────────────────────────
    // Populated from UpdateCheckService.UpdateAvailable. Dismissing the
    // toast persists the shown version so automatic checks don't re-raise it.
    [ObservableProperty]
    private bool _isUpdateToastVisible;

    /// <summary>
    /// The headline embeds this version, so it has to be notified along with the display text.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(LatestKnownVersionDisplay))]
    [NotifyPropertyChangedFor(nameof(StateHeadline))]
    private string _latestUpdateVersion = string.Empty;

    [ObservableProperty]
    private string? _latestUpdateNotesUrl;

    /// <summary>
    /// Both the download flag and the state detail depend on whether a platform URL exists.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsDownloadAvailable))]
    [NotifyPropertyChangedFor(nameof(IsUpdateDownloadActionVisible))]
    [NotifyPropertyChangedFor(nameof(StateDetail))]
    private string? _latestUpdateDownloadUrl;

    /// <summary>
    /// True when the current update's platform-specific installer/asset is
    /// available. Drives whether the toast's "Get update" affordance is
    /// shown as a fallback browser link.
    /// </summary>
    public bool IsDownloadAvailable => !string.IsNullOrWhiteSpace(LatestUpdateDownloadUrl);

    /// <summary>
    /// Every property derived from CheckState must be listed here, or its binding won't refresh
    /// when the state changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsChecking))]
    [NotifyPropertyChangedFor(nameof(IsStateVisible))]
    [NotifyPropertyChangedFor(nameof(IsUpdateActionVisible))]
    [NotifyPropertyChangedFor(nameof(IsUpdateDownloadActionVisible))]
    [NotifyPropertyChangedFor(nameof(StateHeadline))]
    [NotifyPropertyChangedFor(nameof(StateDetail))]
    private UpdateCheckUiState _checkState;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StateDetail))]
    private string _checkFailureReason = string.Empty;

    /// <summary>
    /// Build line shown on the card, prefixed so it's obviously the
    /// Garneno build (not a generic OS string).
    /// </summary>
    public string CurrentBuildDisplay => "Garneno for Veeam " + AppVersionInfo.Display;

    /// <summary>
    /// Latest version the update check found (e.g. "v1.33.0"), or a
    /// placeholder until a check has run. Distinct from
    /// <see cref="CurrentBuildDisplay"/> — that's the build THIS install runs.
    /// </summary>
    public string LatestKnownVersionDisplay =>
        string.IsNullOrWhiteSpace(LatestUpdateVersion)
            ? "Not known yet — run a check"
            : "v" + LatestUpdateVersion;

    /// <summary>
    /// Checks count as enabled until persisted settings are applied.
    /// </summary>
    [ObservableProperty]
    private bool _areUpdateChecksEnabled = true;

    /// <summary>
    /// This shows "Never" until a first timestamp is merged in.
    /// </summary>
    [ObservableProperty]
    private string _lastCheckedDisplay = NeverChecked;

    [ObservableProperty]
    private string _statusMessage = string.Empty;

    /// <summary>True while a check is in flight (drives indeterminate progress).</summary>
    public bool IsChecking => CheckState == UpdateCheckUiState.Checking;

    /// <summary>True when the state line has something to say (everything but Idle).</summary>
    public bool IsStateVisible => CheckState != UpdateCheckUiState.Idle;

    /// <summary>True only for a fresh <see cref="UpdateCheckUiState.UpdateAvailable"/> result.</summary>
    public bool IsUpdateActionVisible => CheckState == UpdateCheckUiState.UpdateAvailable;

    /// <summary>True when the fresh update has a platform-resolved build URL to show.</summary>
    public bool IsUpdateDownloadActionVisible => IsUpdateActionVisible && IsDownloadAvailable;

    /// <summary>The state line's bold headline.</summary>
    public string StateHeadline => CheckState switch
    {
        UpdateCheckUiState.Checking => "Checking…",
        UpdateCheckUiState.UpToDate => "Up to date (" + AppVersionInfo.Display + ")",
        UpdateCheckUiState.UpdateAvailable => "Update available (v" + LatestUpdateVersion + ")",
        UpdateCheckUiState.Failed => "Check failed",
        UpdateCheckUiState.Disabled => "Disabled by settings",
        _ => string.Empty,
    };

    /// <summary>The state line's detail sentence.</summary>
    public string StateDetail => CheckState switch
    {
        UpdateCheckUiState.Checking => "Contacting the NordeRix update service…",
        UpdateCheckUiState.UpToDate => CurrentBuildDisplay + " is the newest release.",
        UpdateCheckUiState.UpdateAvailable => IsDownloadAvailable
            ? "Open the release notes, or download the build for this platform."
            : "This release ships no download for this platform — open the release notes for the available builds.",
        UpdateCheckUiState.Failed => string.IsNullOrWhiteSpace(CheckFailureReason)
            ? "The check didn't complete. Try again, or check your network connection."
            : CheckFailureReason,
        UpdateCheckUiState.Disabled => UpdateCadenceCopy.DisabledExplanation,
        _ => string.Empty,
    };

    /// <summary>The one-sentence cadence disclosure in the card's legend.</summary>
    public string CadenceDisclosureSentence => UpdateCadenceCopy.DisclosureSentence;

    [RelayCommand]
    private async Task DismissDisclosureAsync()
    {
        // The disclosure hides immediately, even if persisting fails. In that case it shows again
        // on the next launch.
        IsDisclosureVisible = false;

        try
        {
            AppSettings current = await _settingsStore.LoadAsync().ConfigureAwait(true);
            // Only the disclosure flag changes. All other settings come from the value just
            // loaded.
            AppSettings next = current with
            {
                UpdateCheck = current.UpdateCheck with { HasSeenUpdateCheckDisclosure = true },
            };
            await _settingsStore.SaveAsync(next).ConfigureAwait(true);
        }
        catch (Exception ex) when (
            ex is not OutOfMemoryException and not StackOverflowException)
        {
            LogPersistDisclosureFailed(ex);
        }
    }

    /// <summary>
    /// Dismiss handler for the toast. Clears the in-memory visibility flag
    /// and persists <see cref="UpdateCheckSettings.DismissedUpdateVersion"/>
    /// so the toast doesn't reappear on the next cadence tick.
    /// </summary>
    [RelayCommand]
    private async Task DismissUpdateToastAsync()
    {
        // The version is captured before hiding because it is what gets persisted. The toast's
        // flag and the version are independent properties.
        string? dismissed = LatestUpdateVersion;
        IsUpdateToastVisible = false;

        // With no known version there is nothing to remember, but the toast still closes.
        if (string.IsNullOrWhiteSpace(dismissed))
        {
            return;
        }

        try
        {
            AppSettings current = await _settingsStore.LoadAsync().ConfigureAwait(true);
            // Load, copy and save touch only DismissedUpdateVersion. Every other setting is
            // carried over from the freshly loaded copy.
            AppSettings next = current with
            {
                UpdateCheck = current.UpdateCheck with
                {
                    DismissedUpdateVersion = dismissed,
                },
            };
            await _settingsStore.SaveAsync(next).ConfigureAwait(true);
        }
        catch (Exception ex) when (
            ex is not OutOfMemoryException and not StackOverflowException)
        {
            // Persist failure shouldn't re-pop the UI we just closed.
            LogPersistDismissedVersionFailed(ex, dismissed);
        }
    }

    [RelayCommand]
    private void OpenReleaseNotes()
    {
        BrowserLauncher.TryOpen(LatestUpdateNotesUrl);
    }

    [RelayCommand]
    private void DownloadUpdate()
    {
        BrowserLauncher.TryOpen(LatestUpdateDownloadUrl);
    }

    [RelayCommand]
    private void OpenUpdateCheckSettings()
    {
        // With no subscriber this does nothing, and the settings tab stays where it is.
        OpenUpdateSettingsRequested?.Invoke(this, EventArgs.Empty);
    }

    [RelayCommand]
    private async Task CheckForUpdatesAsync()
    {
        if (_updateCheckService is null)
        {
            StatusMessage = "Update service is unavailable in this build.";
            return;
        }

        // Checking is set first so IsChecking and the state line update before the await. The
        // stale failure reason is cleared so a new failure never shows the previous one.
        CheckState = UpdateCheckUiState.Checking;
        CheckFailureReason = string.Empty;
        StatusMessage = "Checking for updates…";

        // Manual check = user explicitly asked for fresh state, so a
        // dismissed version should still update the toast on this
        // round. Auto checks (cadence + launch) honor the dismissal.
        _manualBypassPending = true;
        try
        {
            UpdateCheckOutcome outcome = await _updateCheckService
                .CheckNowAsync()
                .ConfigureAwait(true);
            // The enabled flag is read after the await, so a disable applied during the check
            // turns a Skipped result into Disabled rather than Failed.
            CheckState = MapOutcomeToState(outcome, AreUpdateChecksEnabled);
            StatusMessage = BuildOutcomeStatusMessage(
                outcome,
                AppVersionInfo.Display,
                _lastFoundVersion,
                AreUpdateChecksEnabled);
            // StatusMessage is the screen-reader / toast announcement for
            // the result, so for a failure it reads the same specific
            // reason the state line shows when one is known.
            if (outcome == UpdateCheckOutcome.NoData
                && !string.IsNullOrWhiteSpace(CheckFailureReason))
            {
                // A specific failure reason replaces the generic "Couldn't reach the update
                // server" text, so the announcement matches the state line.
                StatusMessage = CheckFailureReason;
            }
            else if (outcome == UpdateCheckOutcome.Skipped)
            {
                StatusMessage = string.IsNullOrWhiteSpace(CheckFailureReason)
                    ? "Update check was skipped — press Check again."
                    : CheckFailureReason;
            }
            // This is reached for every outcome, including Skipped and NoData. When the
            // service throws, the last-checked time stays unchanged.
            MarkCheckedNow();
        }
        catch (Exception ex) when (
            ex is not OutOfMemoryException and not StackOverflowException)
        {
            LogCheckServiceThrew(ex);
            CheckState = UpdateCheckUiState.Failed;
            StatusMessage = "Couldn't check — try again.";
        }
        finally
        {
            // Reset in finally so a throwing check can't leave later automatic checks bypassing
            // the dismissal.
            _manualBypassPending = false;
        }
    }

    /// <summary>
    /// Maps the Argus outcome onto the card's UI state.
    /// <see cref="UpdateCheckOutcome.Skipped"/> renders the disabled state
    /// when update checks are turned off; otherwise it counts as failed.
    /// </summary>
    internal static UpdateCheckUiState MapOutcomeToState(UpdateCheckOutcome outcome, bool updateChecksEnabled)
        => outcome switch
        {
            UpdateCheckOutcome.UpdateAvailable => UpdateCheckUiState.UpdateAvailable,
            UpdateCheckOutcome.UpToDate => UpdateCheckUiState.UpToDate,
            UpdateCheckOutcome.Skipped when !updateChecksEnabled => UpdateCheckUiState.Disabled,
            _ => UpdateCheckUiState.Failed,
        };

    /// <summary>
    /// Maps check results onto the status line: "Garneno for Veeam"
    /// spelled out in update messages, and "Couldn't reach the update
    /// server" for a failed check.
    /// </summary>
    internal static string BuildOutcomeStatusMessage(
        UpdateCheckOutcome outcome,
        string currentVersion,
        string latestVersion,
        bool updateChecksEnabled)
        => outcome switch
        {
            UpdateCheckOutcome.UpdateAvailable
                => $"v{latestVersion} is available.",
            UpdateCheckOutcome.UpToDate
                => $"Garneno for Veeam v{currentVersion} is up to date.",
            UpdateCheckOutcome.NoData
                => "Couldn't reach the update server.",
            UpdateCheckOutcome.Skipped => updateChecksEnabled
                ? "Update check was skipped (rate-limited); try again shortly."
                : "Update checks are disabled in Settings → Updates.",
            _ => "Update check finished with an unknown result.",
        };

    [RelayCommand]
    private void ClearStatusMessage()
    {
        StatusMessage = string.Empty;
    }

    /// <summary>
    /// Hydrates the disclosure visibility flag from persisted settings.
    /// Called by the parent ViewModel during its bootstrap.
    /// </summary>
    public async Task InitializeAsync()
    {
        try
        {
            AppSettings current = await _settingsStore.LoadAsync().ConfigureAwait(true);
            // The disclosure stays visible until HasSeenUpdateCheckDisclosure is persisted. If
            // loading fails, IsDisclosureVisible keeps its default of false.
            IsDisclosureVisible = !current.UpdateCheck.HasSeenUpdateCheckDisclosure;
            ApplyPersistedUpdateState(current.UpdateCheck);
        }
        catch (Exception ex) when (
            ex is not OutOfMemoryException and not StackOverflowException)
        {
            LogInitLoadSettingsFailed(ex);
        }
    }

    /// <summary>
    /// Projects the persisted update-check settings onto the card:
    /// the disable checkbox, the last-checked timestamp (bumped by the
    /// passed settings and, defensively, by the live check service), and
    /// the idle state implied by the enabled flag. Shared by first
    /// hydration (<see cref="InitializeAsync"/>) and Settings→Updates
    /// reveal (<see cref="RefreshPersistedStateAsync"/>), so reopening
    /// Settings picks up a disable toggled elsewhere without an app
    /// restart, and a check-result state already on the card is left
    /// alone — a refresh must not collapse a shown result into Idle.
    /// </summary>
    public void ApplyPersistedUpdateState(Garneno.Storage.Settings.UpdateCheckSettings updateCheck)
    {
        ArgumentNullException.ThrowIfNull(updateCheck);

        AreUpdateChecksEnabled = updateCheck.CheckForUpdatesEnabled;
        // Both sources go through the same monotonic merge, so whichever timestamp is later wins
        // regardless of call order.
        AdvanceLastCheck(updateCheck.LastUpdateCheckUtc);
        AdvanceLastCheck(_updateCheckService?.LastCheckUtc);

        if (!AreUpdateChecksEnabled)
        {
            // An in-flight check keeps its Checking state. Its result is mapped when it completes.
            if (CheckState != UpdateCheckUiState.Checking)
            {
                CheckState = UpdateCheckUiState.Disabled;
            }
        }
        else if (CheckState == UpdateCheckUiState.Disabled)
        {
            // Only Disabled falls back to Idle. UpToDate, UpdateAvailable and Failed stay on the
            // card across refreshes.
            CheckState = UpdateCheckUiState.Idle;
        }
    }

    /// <summary>
    /// Re-reads persisted update-check settings and projects them onto
    /// the card — called when the Settings→Updates pane opens.
    /// Failure is logged and swallowed: a stale card beats a thrown one.
    /// </summary>
    public async Task RefreshPersistedStateAsync()
    {
        try
        {
            AppSettings current =
                await _settingsStore.LoadAsync().ConfigureAwait(true);
            ApplyPersistedUpdateState(current.UpdateCheck);
        }
        catch (Exception ex) when (
            ex is not OutOfMemoryException and not StackOverflowException)
        {
            // This reuses the init log entry, since a failed refresh leaves the card as it was.
            LogInitLoadSettingsFailed(ex);
        }
    }

    /// <summary>
    /// Stamps "last check" to <c>TimeProvider.GetUtcNow()</c> and merges
    /// forward. Called after a manual check completes.
    /// </summary>
    internal void MarkCheckedNow() => AdvanceLastCheck(_time.GetUtcNow());

    /// <summary>
    /// Merges a candidate last-check timestamp, keeping the latest one
    /// seen (the service's store write and the view-model's bookkeeping
    /// race on the same value) and refreshing the readable
    /// <see cref="LastCheckedDisplay"/> only when it advances.
    /// </summary>
    private void AdvanceLastCheck(DateTimeOffset? candidate)
    {
        // A null candidate means no check is known from that source, and it never clears a
        // recorded time.
        if (candidate is not { } instant)
        {
            return;
        }

        // Equal or older timestamps are ignored. For example, with 10:05 recorded, a candidate of
        // 10:05 or 10:00 leaves the display untouched, while 10:06 replaces it.
        if (_lastCheckUtc is { } recorded && instant <= recorded)
        {
            return;
        }

        _lastCheckUtc = instant;
        // The value is stored as an instant but shown in local time with its offset, e.g.
        // "+02:00", formatted under the current culture.
        LastCheckedDisplay = instant
            .ToLocalTime()
            .ToString(LastCheckedFormat, CultureInfo.CurrentCulture);
    }

    // ── Update-notification toast ─────────────────────────────────────

    /// <summary>
    /// Handles <see cref="UpdateCheckService.UpdateAvailable"/>. Automatic
    /// checks are gated by <see cref="UpdateCheckSettings.DismissedUpdateVersion"/>
    /// so a previously-dismissed release doesn't re-pop; manual checks
    /// bypass the dismissal gate. The event may arrive off the UI thread,
    /// so the ObservableProperty writes are marshalled onto the dispatcher.
    /// </summary>
    internal void OnUpdateAvailable(object? sender, UpdateAvailableEventArgs args)
    {
        AppcastLatest latest = args.Latest;
        var newVersion = latest.Version;
        _lastFoundVersion = newVersion;

        // Only a manual check sets this flag, and only until its finally block runs. An
        // UpdateAvailable that arrives in that window skips the dismissed-version gate. Any other
        // arrival is an automatic check and honors the dismissal.
        if (!_manualBypassPending)
        {
            string? dismissed;
            try
            {
                // This blocks the raising thread until settings load, because the handler is
                // synchronous and has to decide before posting anything to the UI.
                AppSettings current = _settingsStore.LoadAsync().GetAwaiter().GetResult();
                dismissed = current.UpdateCheck.DismissedUpdateVersion;
            }
            catch (Exception ex) when (
                ex is not OutOfMemoryException and not StackOverflowException)
            {
                LogReadDismissedVersionFailed(ex);
                // If the dismissed version can't be read, the toast is shown anyway rather than
                // hidden for a release the user may never have dismissed.
                dismissed = null;
            }

            // Only an exact ordinal match suppresses the toast. "1.33.0" against "v1.33.0" or
            // "1.33.0 " counts as a different release and shows it.
            if (string.Equals(newVersion, dismissed, StringComparison.Ordinal))
            {
                return;
            }
        }

        // The asset URL is resolved on the raising thread before the UI post, so the dispatcher
        // only does property writes.
        var platformDownload = ResolvePlatformDownloadUrl(latest);

        // The ObservableProperty writes and the Upgrade offer all run in one posted callback, so
        // bindings never see a new version paired with the previous release's URLs.
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            LatestUpdateVersion = newVersion;
            LatestUpdateNotesUrl = latest.NotesUrl;
            LatestUpdateDownloadUrl = platformDownload;
            IsUpdateToastVisible = true;

            // Hand the update to the in-app upgrade surface.
            Upgrade.Offer(newVersion, platformDownload);
        });
    }

    /// <summary>
    /// Picks the release asset matching this platform and install scope,
    /// rewritten to its evergreen mirror url.
    /// </summary>
    private static string ResolvePlatformDownloadUrl(AppcastLatest latest)
    {
        // Scope detection compares the running executable's path against the machine-wide and
        // per-user install roots.
        var rid = PlatformRid.Detect();
        var scope = InstallScopeDetector.DetectScope(
            Environment.ProcessPath,
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
        // The asset is chosen by runtime identifier and install scope for the "garneno-for-veeam"
        // product name.
        var url = DownloadAssetSelector.Resolve(
            latest.Downloads, rid, scope, "garneno-for-veeam");
        // The appcast serves release-pinned asset urls; the in-app download
        // lands on whatever is current, so the url is normalized to the
        // `/latest` mirror location here.
        return LatestMirrorUrlRewriter.ToEvergreen(url);
    }

    /// <summary>
    /// Event IDs 1 to 4 are unique within this class, and all failures are logged at Warning and
    /// swallowed by their callers.
    /// </summary>
    [LoggerMessage(EventId = 1, Level = LogLevel.Warning, Message = "Failed to persist HasSeenUpdateCheckDisclosure; the disclosure may reappear next launch.")]
    private partial void LogPersistDisclosureFailed(Exception ex);

    [LoggerMessage(EventId = 2, Level = LogLevel.Warning, Message = "Failed to persist DismissedUpdateVersion={Version}; the toast may reappear on the next cadence tick.")]
    private partial void LogPersistDismissedVersionFailed(Exception ex, string version);

    [LoggerMessage(EventId = 3, Level = LogLevel.Warning, Message = "Failed to load settings during update-notifications init; disclosure stays hidden.")]
    private partial void LogInitLoadSettingsFailed(Exception ex);

    [LoggerMessage(EventId = 4, Level = LogLevel.Warning, Message = "Failed to read DismissedUpdateVersion during UpdateAvailable handling; surfacing toast anyway.")]
    private partial void LogReadDismissedVersionFailed(Exception ex);

    [LoggerMessage(EventId = 5, Level = LogLevel.Warning, Message = "The update check threw; the card shows the failure.")]
    private partial void LogCheckServiceThrew(Exception ex);
}
