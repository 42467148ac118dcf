using System.Collections.Generic;
using System.Runtime.InteropServices;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Garneno.App.Common;
using Garneno.Storage.Settings;
using Garneno.Workflows.Veeam;

namespace Garneno.App.ViewModels;

/// <summary>
/// ViewModel for the Veeam multi-host log collection dialog.
/// </summary>
public sealed partial class VeeamCollectionDialogViewModel : ObservableObject
{
    private readonly IVeeamFleetService _service;
    private readonly TimeProvider _timeProvider;
    private CancellationTokenSource? _cts;

    /// <summary>Raised to request that the hosting window close.</summary>
    public event EventHandler? CloseRequested;

    /// <summary>
    /// Workspace-owned work session for supersede semantics. Set before <see cref="CollectCommand"/>
    /// runs; when null, collection uses its own cancellation source.
    /// </summary>
    public DialogWorkSession? WorkSession { get; set; }

    public VeeamCollectionDialogViewModel(IVeeamFleetService service, TimeProvider timeProvider)
    {
        _service = service;
        _timeProvider = timeProvider;
        TimeWindowOptions = ["Last 1 hour", "Last 8 hours", "Last 24 hours", "Last 7 days"];

        _hostname = string.Empty;
        // Index 1 matches the second entry of TimeWindowOptions; the two must stay in step.
        _selectedWindowIndex = 1; // Last 8 hours
        _includeServerLogs = true;
        _includeProxyLogs = true;
        _includeRepositoryLogs = true;
        _statusText = string.Empty;
    }

    /// <summary>Window period options shown in the UI.</summary>
    public IReadOnlyList<string> TimeWindowOptions { get; }

    // -----------------------------------------------------------------------
    // Observable properties
    // -----------------------------------------------------------------------

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(CollectCommand))]
    private string _hostname;

    [ObservableProperty]
    private int _selectedWindowIndex;

    [ObservableProperty]
    private bool _includeServerLogs;

    [ObservableProperty]
    private bool _includeProxyLogs;

    [ObservableProperty]
    private bool _includeRepositoryLogs;

    [ObservableProperty]
    private string _statusText;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(CollectCommand))]
    private bool _isCollecting;

    /// <summary>Whether EXPERIMENTAL SSH collection is enabled by the operator.</summary>
    [ObservableProperty]
    private bool _isSshExperimentalEnabled;

    /// <summary>
    /// The collected log files once CollectAsync completes successfully.
    /// Set before CloseRequested is raised so the caller can read it from ShowDialog's return.
    /// </summary>
    public IReadOnlyList<CollectedVeeamLog>? Result { get; private set; }

    /// <summary>
    /// Non-null when the operator selected offline mode (folder picker).
    /// The hosting window reads this after ShowDialog returns to detect the chosen path.
    /// </summary>
    public string? OfflineFolderPath { get; private set; }

    /// <summary>
    /// Signals the operator's intent to browse a local Veeam log folder instead of
    /// connecting to a live host. Closes the dialog with <see cref="OfflineFolderPath"/> set.
    /// Caller must have already verified the path is not empty (the window shows the folder picker).
    /// </summary>
    public void SelectOfflineFolder(string folderPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(folderPath);
        // While a collection is running, the offline choice is ignored, so the dialog never closes
        // mid-run.
        if (IsCollecting)
        {
            return;
        }

        OfflineFolderPath = folderPath;
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    // -----------------------------------------------------------------------
    // Defaults
    // -----------------------------------------------------------------------

    /// <summary>Populates the dialog from persisted Settings defaults.</summary>
    public void ApplyDefaults(AppSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        if (!string.IsNullOrWhiteSpace(settings.VeeamDefaultHostname))
        {
            Hostname = settings.VeeamDefaultHostname;
        }

        // A persisted index outside the list is clamped, so for example 9 becomes 3 (last 7 days)
        // and -1 becomes 0.
        SelectedWindowIndex = Math.Clamp(settings.VeeamDefaultWindowIndex, 0, TimeWindowOptions.Count - 1);
        IncludeServerLogs = settings.VeeamDefaultIncludeServer;
        IncludeProxyLogs = settings.VeeamDefaultIncludeProxy;
        IncludeRepositoryLogs = settings.VeeamDefaultIncludeRepository;
        IsSshExperimentalEnabled = settings.VeeamSshExperimentalEnabled;
    }

    // -----------------------------------------------------------------------
    // Commands
    // -----------------------------------------------------------------------

    private bool CanCollect()
        => !string.IsNullOrWhiteSpace(Hostname) && !IsCollecting;

    [RelayCommand(CanExecute = nameof(CanCollect))]
    private async Task CollectAsync()
    {
        IsCollecting = true;
        StatusText = "Starting…";

        // Collection supersedes earlier work through the workspace session when one is set, or
        // falls back to a private source; either way the using disposes it when the method ends.
        using var cts = WorkSession?.CreateWorkCts(CancellationToken.None) ?? new CancellationTokenSource();
        // Cancel reads this field to decide between stopping a run and closing the dialog, so it
        // must be set before the first await.
        _cts = cts;

        try
        {
            var now = _timeProvider.GetUtcNow();
            // Index 3 and any out-of-range index both map to seven days; 0 to 2 follow
            // TimeWindowOptions in order.
            var period = SelectedWindowIndex switch
            {
                0 => TimeSpan.FromHours(1),
                1 => TimeSpan.FromHours(8),
                2 => TimeSpan.FromHours(24),
                _ => TimeSpan.FromDays(7),
            };

            // The window ends at the moment of the click, so "Last 8 hours" at 14:00 UTC spans
            // 06:00 to 14:00.
            var options = new VeeamLogCollectionOptions(
                StartUtc: now - period,
                EndUtc: now,
                IncludeServer: IncludeServerLogs,
                IncludeProxy: IncludeProxyLogs,
                IncludeRepository: IncludeRepositoryLogs,
                SshExperimentalEnabled: IsSshExperimentalEnabled);

            // Each run gets its own temp folder with an eight-hex-character suffix from a fresh
            // GUID, so repeated collections do not share a destination.
            var offlineDest = Path.Combine(Path.GetTempPath(), "garneno-veeam-" + Guid.NewGuid().ToString("N")[..8]);
            var collected = await _service.CollectAsync(
                Hostname.Trim(),
                options,
                offlineDest,
                progressCallback: msg => Avalonia.Threading.Dispatcher.UIThread.Post(() => StatusText = msg),
                ct: cts.Token).ConfigureAwait(true);

            // Result is set before CloseRequested so the host sees it when the dialog returns.
            Result = collected;
            CloseRequested?.Invoke(this, EventArgs.Empty);
        }
        catch (OperationCanceledException)
        {
            // A cancelled run keeps the dialog open with a status, so the operator can retry.
            StatusText = "Cancelled.";
        }
        catch (VeeamModuleNotFoundException ex)
        {
            StatusText = ex.Message; // already has an actionable message
        }
        catch (VeeamApplianceCollectionUnsupportedException ex)
        {
            StatusText = ex.Message;
        }
        catch (Exception ex)
        {
            StatusText = $"Error: {ex.Message}";
        }
        finally
        {
            // Clearing _cts lets a later Cancel close the dialog instead of cancelling a source
            // that has been disposed.
            _cts = null;
            IsCollecting = false;
        }
    }

    [RelayCommand]
    private void Cancel()
    {
        // Cancel either stops the running collection and keeps the dialog open, or closes the
        // dialog when nothing is running.
        if (_cts is not null)
        {
            _cts.Cancel();
            return;
        }

        CloseRequested?.Invoke(this, EventArgs.Empty);
    }

}
