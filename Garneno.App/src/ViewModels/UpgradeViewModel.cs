/*
 * Drives the in-app upgrade offer through three steps. Offer records the version and, when there
 * is an upgrade service and a download URL, starts PrepareAsync without waiting for it.
 * PrepareAsync stores the returned plan and sets which action the view shows. StartCommand can
 * only run once that plan has an action, and then calls ExecuteAsync with download progress and a
 * cancellation token. Cancel works only while that run is going.
 */
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Garneno.App.Services;
using Garneno.App.UpdateCheck.Install;

namespace Garneno.App.ViewModels;

/// <summary>
/// The in-app upgrade offer on the Updates page: once an update is offered it asks the upgrade
/// service how this install can take it (install it, download and show it, or the package
/// manager's command to copy), runs that with download progress, and can be cancelled.
/// </summary>
public sealed partial class UpgradeViewModel : ObservableObject
{
    private readonly IUpgradeService? _upgradeService;
    private readonly IClipboardService? _clipboard;
    /// <summary>
    /// Stays null until PrepareAsync finishes. Until then CanStart is false and CopyWingetAsync
    /// does nothing.
    /// </summary>
    private UpgradePlan? _plan;
    private string _version = string.Empty;
    /// <summary>
    /// Exists only during a StartAsync run. At any other time it is null, so Cancel does nothing.
    /// </summary>
    private CancellationTokenSource? _cts;

    public UpgradeViewModel(IUpgradeService? upgradeService, IClipboardService? clipboard)
    {
        _upgradeService = upgradeService;
        _clipboard = clipboard;
    }

    [ObservableProperty] private bool _isOffered;
    [ObservableProperty] private string _summary = string.Empty;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HasWarning))] private string _warning = string.Empty;
    [ObservableProperty] private string _actionLabel = string.Empty;
    [ObservableProperty] private bool _canInstall;
    [ObservableProperty] private bool _canDownloadOnly;
    [ObservableProperty] private bool _canCopyWinget;
    /// <summary>
    /// Each change to IsInProgress makes both commands check again. Start turns off while a run is
    /// going, and Cancel turns on.
    /// </summary>
    [ObservableProperty] [NotifyCanExecuteChangedFor(nameof(StartCommand), nameof(CancelCommand))] private bool _isInProgress;
    [ObservableProperty] private double _progress;
    [ObservableProperty] private bool _isProgressIndeterminate = true;
    [ObservableProperty] private string _progressText = string.Empty;

    public bool HasWarning => Warning.Length > 0;

    /// <summary>Offers <paramref name="version"/>; without a download for this platform or an
    /// upgrade service there is nothing to act on and the offer only names the version.</summary>
    public void Offer(string version, string? downloadUrl)
    {
        _version = version;
        IsOffered = true;
        Summary = $"Garneno for Veeam {version} is available.";
        if (_upgradeService is null || string.IsNullOrWhiteSpace(downloadUrl)) return;
        // This call is not awaited, so Offer returns at once and the plan's label and flags appear
        // later.
        _ = PrepareAsync(downloadUrl);
    }

    private async Task PrepareAsync(string downloadUrl)
    {
        var plan = await _upgradeService!.PrepareAsync(downloadUrl).ConfigureAwait(true);
        _plan = plan;
        ActionLabel = plan.ActionLabel;
        // TrimEnd drops the trailing space left by an empty Explanation.
        Summary = $"Garneno for Veeam {_version} is available. {plan.Explanation}".TrimEnd();
        Warning = plan.ElevationNotice;
        // At most one of these three flags is true. A capability outside these three leaves all of
        // them false.
        CanInstall = plan.Capability == UpgradeCapability.SelfInstall;
        CanDownloadOnly = plan.Capability == UpgradeCapability.DownloadAndReveal;
        CanCopyWinget = plan.Capability == UpgradeCapability.PackageManaged;
        // _plan is a plain field, so setting it does not make StartCommand check CanStart again.
        // This call does that.
        StartCommand.NotifyCanExecuteChanged();
    }

    private bool CanStart() => _plan is { HasAction: true } && !IsInProgress;

    [RelayCommand(CanExecute = nameof(CanStart))]
    private async Task StartAsync()
    {
        _cts = new CancellationTokenSource();
        IsInProgress = true;
        IsProgressIndeterminate = true;
        ProgressText = "Downloading…";
        var progress = new Progress<DownloadProgress>(p =>
        {
            // With TotalBytes of null or 0 the bar is indeterminate and Progress is 0. With
            // 5242880 of 20971520 bytes, Progress is 25 and the text is "5.0 MB".
            IsProgressIndeterminate = p.TotalBytes is not > 0;
            Progress = p.TotalBytes is > 0 ? 100.0 * p.BytesReceived / p.TotalBytes.Value : 0;
            ProgressText = string.Create(CultureInfo.InvariantCulture, $"{p.BytesReceived / 1048576.0:0.0} MB");
        });
        try
        {
            var result = await _upgradeService!.ExecuteAsync(
                _plan!, AppVersionInfo.InformationalVersion, _version, progress, _cts.Token).ConfigureAwait(true);
            Summary = result.Headline;
            Warning = result.Detail;
        }
        finally
        {
            // This runs on success, on cancellation and when ExecuteAsync throws, so Start becomes
            // available again and the token source is released.
            IsInProgress = false;
            ProgressText = string.Empty;
            _cts.Dispose();
            _cts = null;
        }
    }

    /// <summary>The palette's "Upgrade Now" entry runs the offered upgrade.</summary>
    public IAsyncRelayCommand UpgradeNowCommand => StartCommand;

    [RelayCommand(CanExecute = nameof(IsInProgress))]
    private void Cancel() => _cts?.Cancel();

    [RelayCommand]
    private async Task CopyWingetAsync()
    {
        // Returns without changing anything when there is no clipboard, no plan yet, or an empty
        // command.
        if (_clipboard is null || _plan is null || _plan.PackageManagerCommand.Length == 0) return;
        await _clipboard.SetTextAsync(_plan.PackageManagerCommand).ConfigureAwait(true);
        Summary = "Command copied — run it in a terminal to upgrade.";
    }
}
