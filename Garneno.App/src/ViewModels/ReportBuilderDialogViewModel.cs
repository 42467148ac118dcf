using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Garneno.App.Services;
using Garneno.Core.Models;
using Garneno.Storage.Settings;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Avalonia.Platform.Storage;

namespace Garneno.App.ViewModels;

/// <summary>
/// Backs the report builder dialog. It holds the user-entered
/// title, the executive summary, the cost toggle, the engagement context
/// and the author identity (name/title/phone/email/company/logo).
/// Identity defaults come from <see cref="ReportIdentitySettings"/>.
/// "Save as default" writes the form's current identity back to settings.
/// </summary>
public sealed partial class ReportBuilderDialogViewModel : ObservableObject
{
    private readonly ISettingsStore settingsStore;
    private readonly IFileDialogService? fileDialogService;
    private readonly ILogger<ReportBuilderDialogViewModel> _logger;

    // Snapshot of every user-editable field at BeginEdit time, so
    // "Cancel" can roll back edits made while the dialog was open.
    private EditSnapshot? _openSnapshot;

    [ObservableProperty]
    private string _reportTitle;

    [ObservableProperty]
    private string _executiveSummary;

    /// <summary>
    /// Whether estimated costs are included in the report.
    /// </summary>
    [ObservableProperty]
    private bool _includeEstimatedCosts;

    // Engagement context. All optional.
    [ObservableProperty]
    private string _engagementCustomer;

    [ObservableProperty]
    private string _engagementReference;

    [ObservableProperty]
    private string _engagementDescription;

    // Author block.
    [ObservableProperty]
    private string _authorName;

    [ObservableProperty]
    private string _authorTitle;

    [ObservableProperty]
    private string _authorPhone;

    [ObservableProperty]
    private string _authorEmail;

    [ObservableProperty]
    private string _authorCompany;

    /// <summary>
    /// HasLogo is computed, so it needs an explicit notification whenever LogoPath changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasLogo))]
    private string _logoPath;

    [ObservableProperty]
    private bool _identitySavedHintVisible;

    /// <summary>
    /// Whitespace-only paths count as no logo, matching NullIfBlank, so the view and BuildIdentity
    /// agree.
    /// </summary>
    public bool HasLogo => !string.IsNullOrWhiteSpace(LogoPath);

    public ReportBuilderDialogViewModel(
        ISettingsStore settingsStore,
        IFileDialogService? fileDialogService = null,
        ILogger<ReportBuilderDialogViewModel>? logger = null)
    {
        this.settingsStore = settingsStore;
        this.fileDialogService = fileDialogService;
        // Falls back to a no-op logger so the save-failure path can always log without null
        // checks.
        this._logger = logger ?? NullLogger<ReportBuilderDialogViewModel>.Instance;

        // Every string property starts empty rather than null, so the bindings, HasLogo and the
        // snapshot never see null.
        _reportTitle = string.Empty;
        _executiveSummary = string.Empty;
        _engagementCustomer = string.Empty;
        _engagementReference = string.Empty;
        _engagementDescription = string.Empty;
        _authorName = string.Empty;
        _authorTitle = string.Empty;
        _authorPhone = string.Empty;
        _authorEmail = string.Empty;
        _authorCompany = string.Empty;
        _logoPath = string.Empty;
    }

    /// <summary>
    /// Every field this dialog edits, captured in
    /// <see cref="BeginEdit"/> and restored by <see cref="Cancel"/>.
    /// </summary>
    private sealed record EditSnapshot(
        string ReportTitle,
        string ExecutiveSummary,
        bool IncludeEstimatedCosts,
        string EngagementCustomer,
        string EngagementReference,
        string EngagementDescription,
        string AuthorName,
        string AuthorTitle,
        string AuthorPhone,
        string AuthorEmail,
        string AuthorCompany,
        string LogoPath);

    /// <summary>
    /// Raised when the dialog is confirmed or cancelled; the view subscribes
    /// to this rather than the view model reaching into the window
    /// directly.
    /// </summary>
    public event EventHandler? CloseRequested;

    /// <summary>
    /// Loads the current stored identity defaults from the settings store.
    /// </summary>
    public async Task LoadFromSettingsAsync(CancellationToken ct = default)
    {
        // ConfigureAwait(true) resumes on the captured context, so the property setters below
        // raise change notifications on the UI thread that bound the dialog.
        var settings = await settingsStore.LoadAsync(ct).ConfigureAwait(true);
        var identity = settings.ReportIdentity;
        // Null stored fields become empty strings because every bound property is kept non-null.
        AuthorName = identity.Name ?? string.Empty;
        AuthorTitle = identity.Title ?? string.Empty;
        AuthorPhone = identity.Phone ?? string.Empty;
        AuthorEmail = identity.Email ?? string.Empty;
        AuthorCompany = identity.Company ?? string.Empty;
        LogoPath = identity.LogoPath ?? string.Empty;
    }

    /// <summary>
    /// Called when the dialog opens: snapshots every
    /// user-editable field so <see cref="Cancel"/> can roll back
    /// edits.
    /// </summary>
    public void BeginEdit()
    {
        // Must be called after LoadFromSettingsAsync when both run on open; otherwise Cancel would
        // roll the author block back to whatever it held before the defaults were loaded.
        _openSnapshot = new EditSnapshot(
            ReportTitle,
            ExecutiveSummary,
            IncludeEstimatedCosts,
            EngagementCustomer,
            EngagementReference,
            EngagementDescription,
            AuthorName,
            AuthorTitle,
            AuthorPhone,
            AuthorEmail,
            AuthorCompany,
            LogoPath);
        // Each open starts with the saved hint hidden, so it never carries over from an earlier
        // session.
        IdentitySavedHintVisible = false;
    }

    /// <summary>
    /// The builder's current title, trimmed; null if blank.
    /// </summary>
    public string? BuildTitle() => NullIfBlank(ReportTitle);

    /// <summary>
    /// The builder's current executive summary, trimmed; null if blank.
    /// </summary>
    public string? BuildExecutiveSummary() => NullIfBlank(ExecutiveSummary);

    /// <summary>
    /// The builder's current author block, or null if every field
    /// (including the logo) is blank.
    /// </summary>
    public ReportIdentity? BuildIdentity()
    {
        var identity = new ReportIdentity(
            NullIfBlank(AuthorName),
            NullIfBlank(AuthorTitle),
            NullIfBlank(AuthorPhone),
            NullIfBlank(AuthorEmail),
            NullIfBlank(AuthorCompany),
            NullIfBlank(LogoPath));

        // An identity is kept if any one field is non-blank. A logo path alone is enough, so a
        // logo with no name still produces an author block.
        return identity.Name is null && identity.Title is null
            && identity.Phone is null && identity.Email is null
            && identity.Company is null && identity.LogoPath is null
                ? null
                : identity;
    }

    /// <summary>
    /// The builder's current engagement context, or null if every
    /// field is blank — mirrors <see cref="BuildIdentity"/>'s
    /// contract.
    /// </summary>
    public ReportEngagement? BuildEngagement()
    {
        var engagement = new ReportEngagement(
            NullIfBlank(EngagementCustomer),
            NullIfBlank(EngagementReference),
            NullIfBlank(EngagementDescription));

        // All three blank gives null, so the export can leave out the engagement section instead
        // of rendering empty fields.
        return engagement.Customer is null
            && engagement.Reference is null
            && engagement.Description is null
                ? null
                : engagement;
    }

    [RelayCommand]
    private async Task PickLogoAsync(CancellationToken ct)
    {
        // Without a file dialog service the command does nothing, so the view model still works
        // where no picker is supplied.
        if (fileDialogService is null)
        {
            return;
        }

        var fileType = new FilePickerFileType("PNG image")
        {
            Patterns = new[] { "*.png" }
        };

        // ConfigureAwait(true) keeps the LogoPath assignment on the captured UI context.
        var paths = await fileDialogService.PickFilesAsync(
            "Choose Logo",
            new[] { fileType },
            ct).ConfigureAwait(true);

        // An empty result, such as a cancelled picker, leaves the current logo untouched. Only the
        // first path is used if several come back.
        if (paths.Count > 0)
        {
            LogoPath = paths[0];
        }
    }

    [RelayCommand]
    private void ClearLogo() => LogoPath = string.Empty;

    /// <summary>
    /// Persists the form's current identity as the new default. Saves
    /// independently of Done/Cancel — an explicit, immediate action.
    /// </summary>
    [RelayCommand]
    private async Task SaveIdentityAsDefaultAsync(CancellationToken ct)
    {
        try
        {
            var current = await settingsStore.LoadAsync(ct).ConfigureAwait(true);
            // Reloads the stored settings and replaces only ReportIdentity through the record's
            // with-expression, so other settings already saved are written back unchanged rather
            // than reset.
            var updated = current with
            {
                ReportIdentity = new ReportIdentitySettings(
                    NullIfBlank(AuthorName),
                    NullIfBlank(AuthorTitle),
                    NullIfBlank(AuthorPhone),
                    NullIfBlank(AuthorEmail),
                    NullIfBlank(AuthorCompany),
                    NullIfBlank(LogoPath)),
            };
            await settingsStore.SaveAsync(updated, ct).ConfigureAwait(true);
            // Set only after SaveAsync returns; a failed save leaves the hint as it was. Done and
            // Cancel never hide it again; only BeginEdit does.
            IdentitySavedHintVisible = true;
        }
        catch (Exception ex) when (ex is not OperationCanceledException
                                      and not StackOverflowException
                                      and not OutOfMemoryException)
        {
            // A settings-save failure is not worth blocking the export
            // itself over — the dialog's Done/Cancel flow is
            // independent. Surfaced to the log so it isn't silently
            // lost.
            LogIdentitySaveFailed(_logger, ex);
        }
    }

    [LoggerMessage(
        EventId = 1,
        Level = LogLevel.Warning,
        Message = "Saving the default report identity failed; the export flow continues")]
    private static partial void LogIdentitySaveFailed(ILogger logger, Exception ex);

    [RelayCommand]
    private void Done()
    {
        // Dropping the snapshot means a later Cancel without a fresh BeginEdit keeps these
        // confirmed values instead of rolling back to the opening state.
        _openSnapshot = null;
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    [RelayCommand]
    private void Cancel()
    {
        // Without a prior BeginEdit (or after Done or an earlier Cancel) there is nothing to
        // restore, so Cancel only raises CloseRequested and leaves the current values as they are.
        if (_openSnapshot is not null)
        {
            ReportTitle = _openSnapshot.ReportTitle;
            ExecutiveSummary = _openSnapshot.ExecutiveSummary;
            IncludeEstimatedCosts = _openSnapshot.IncludeEstimatedCosts;
            EngagementCustomer = _openSnapshot.EngagementCustomer;
            EngagementReference = _openSnapshot.EngagementReference;
            EngagementDescription = _openSnapshot.EngagementDescription;
            AuthorName = _openSnapshot.AuthorName;
            AuthorTitle = _openSnapshot.AuthorTitle;
            AuthorPhone = _openSnapshot.AuthorPhone;
            AuthorEmail = _openSnapshot.AuthorEmail;
            AuthorCompany = _openSnapshot.AuthorCompany;
            LogoPath = _openSnapshot.LogoPath;
            // Cleared after restoring so a second Cancel cannot reapply a stale snapshot over
            // values set since.
            _openSnapshot = null;
        }

        CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Whitespace-only input counts as blank. Any other value is returned trimmed, for example "
    /// Acme  " becomes "Acme".
    /// </summary>
    private static string? NullIfBlank(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
