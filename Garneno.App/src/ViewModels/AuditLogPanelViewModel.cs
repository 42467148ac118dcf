using System.Collections.ObjectModel;
using System.Globalization;
using System.Text;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Garneno.App.Diagnostics;
using Garneno.App.Services;
using Garneno.Core.Audit;

namespace Garneno.App.ViewModels;

/// <summary>
/// The Settings audit-log panel. Renders the in-memory audit-log entries
/// (<see cref="IAuditLog" />) newest-last.
/// </summary>
/// <remarks>
/// The panel loads whatever entries the log already holds and appends rows
/// live as the log is written. A category dropdown (populated from seen
/// categories + <see cref="AllOption" />) and a text filter narrow the view.
/// The only action behind the log is the read-only Export.
/// </remarks>
public sealed partial class AuditLogPanelViewModel : ObservableObject
{
    /// <summary>The dropdown "no narrowing" sentinel.</summary>
    public const string AllOption = "All";

    /// <summary>
    /// The dropdown "everything" sentinel: no filtering at all, including
    /// "perf" rows. Plain <see cref="AllOption" /> excludes "perf"; this is the
    /// explicit opt-back-in.
    /// </summary>
    public const string AllWithPerfOption = "All + perf";

    /// <summary>
    /// Approximate bytes attributed to one row in the diagnostics buffer
    /// accounting. A flat estimate, not a per-entry measured size.
    /// </summary>
    private const int ApproxRowBytes = 400;

    /// <summary>
    /// One-line summary of how much of the audit log the panel is showing:
    /// "X of Y entries" when a filter is narrowing, "Y entries" when nothing
    /// is filtered.
    /// </summary>
    public string EntryCountDisplay =>
        Entries.Count == _all.Count
            ? string.Create(CultureInfo.InvariantCulture, $"{_all.Count} entries")
            : string.Create(CultureInfo.InvariantCulture, $"{Entries.Count} of {_all.Count} entries");

    private readonly IAuditLog _auditLog;
    private readonly IFileDialogService _fileDialogService;

    /// <summary>
    /// The upstream mirror's capacity when the log advertises
    /// <see cref="IAuditCaptureDiagnostics" />, otherwise <see cref="int.MaxValue" />.
    /// The unfiltered row list is trimmed back to this size on each append.
    /// </summary>
    private readonly int _mirrorCapacity;

    /// <summary>
    /// Every row currently held, in append order, unfiltered, so a filter
    /// change can rebuild the visible list without losing hidden rows.
    /// </summary>
    private readonly List<AuditEntryRow> _all = [];

    /// <summary>
    /// bufferAccounting is optional; the other two arguments throw ArgumentNullException when null.
    /// </summary>
    public AuditLogPanelViewModel(
        IAuditLog auditLog,
        IFileDialogService fileDialogService,
        IDiagnosticsBufferAccounting? bufferAccounting = null)
    {
        ArgumentNullException.ThrowIfNull(auditLog);
        ArgumentNullException.ThrowIfNull(fileDialogService);
        _auditLog = auditLog;
        _fileDialogService = fileDialogService;

        // Report the approximate size of the held rows to the diagnostics
        // buffer accounting.
        bufferAccounting?.Register(
            "audit-panel-rows", () => _all.Count * (long)ApproxRowBytes);

        // Load the entries the log already holds...
        foreach (var entry in _auditLog.Entries)
        {
            var row = new AuditEntryRow(entry);
            _all.Add(row);
            TrackCategory(row.Category);
        }

        ApplyFilter();

        // ...then append live as the log is written.
        SessionFilePath = _auditLog.CurrentSessionFilePath;
        _auditLog.EntryAdded += OnEntryAdded;

        // Unfiltered-row cap feed (see _mirrorCapacity): a log that advertises
        // diagnostics reports head evictions; otherwise growth stays uncapped.
        if (_auditLog is IAuditCaptureDiagnostics diagnostics)
        {
            // On each append, the panel drops _all.Count minus this value from the head. A
            // capacity of 1000 with 1001 rows drops 1.
            _mirrorCapacity = diagnostics.MirrorCapacity;
            diagnostics.EntriesTrimmed += OnEntriesTrimmed;
        }
        else
        {
            // With int.MaxValue, _all.Count minus the capacity is never positive, so
            // RemoveHeadRows never drops a row.
            _mirrorCapacity = int.MaxValue;
        }
    }

    /// <summary>
    /// Filter values. Category matches exactly (ordinal) unless it is a
    /// sentinel; Filter is a case-insensitive substring of any of a row's
    /// category, action, or subject.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EntryCountDisplay))]
    private string _categoryFilter = AllOption;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EntryCountDisplay))]
    private string _filter = string.Empty;

    /// <summary>The log's current session file path; null until it is known.</summary>
    [ObservableProperty]
    private string? _sessionFilePath;

    /// <summary>
    /// The rows shown by the list: <see cref="_all" /> through the two filters,
    /// same newest-last order. Rebuilt by <see cref="ApplyFilter" />; appended to
    /// live as entries arrive (see <see cref="OnEntryAdded" />).
    /// </summary>
    public ObservableCollection<AuditEntryRow> Entries { get; } = [];

    /// <summary>
    /// The Category dropdown's values: <see cref="AllOption" /> and
    /// <see cref="AllWithPerfOption" />, followed by the categories in
    /// first-seen order.
    /// </summary>
    public ObservableCollection<string> CategoryOptions { get; } = [AllOption, AllWithPerfOption];

    private readonly HashSet<string> _seenCategories = new(StringComparer.Ordinal);

    partial void OnCategoryFilterChanged(string value) => ApplyFilter();

    partial void OnFilterChanged(string value) => ApplyFilter();

    /// <summary>Records a category in the dropdown, once, in first-seen order.</summary>
    private void TrackCategory(string category)
    {
        // HashSet.Add returns false for a repeat, so each category enters the dropdown once. The
        // comparison is ordinal, so "Perf" and "perf" are separate entries.
        if (_seenCategories.Add(category))
        {
            CategoryOptions.Add(category);
        }
    }

    // The dropdown default is AllOption ("no narrowing"), but that excludes
    // category "perf" (see PassesFilter). AllWithPerfOption is the explicit
    // opt-back-in to everything.
    private void ApplyFilter()
    {
        Entries.Clear();
        foreach (var row in _all)
        {
            if (PassesFilter(row))
            {
                Entries.Add(row);
            }
        }

        // Raised here because Clear and Add on Entries don't notify EntryCountDisplay, and the
        // constructor call isn't a property change.
        OnPropertyChanged(nameof(EntryCountDisplay));
    }

    private bool PassesFilter(AuditEntryRow row)
    {
        // Plain "All" still hides category "perf". Any other value must equal a row's category
        // exactly, case included.
        var categoryOk = CategoryFilter switch
        {
            AllOption => !string.Equals(row.Category, "perf", StringComparison.Ordinal),
            AllWithPerfOption => true,
            _ => string.Equals(row.Category, CategoryFilter, StringComparison.Ordinal),
        };
        if (!categoryOk)
        {
            return false;
        }

        // An empty text filter applies no text narrowing; only the category check applies.
        if (string.IsNullOrEmpty(Filter))
        {
            return true;
        }

        return row.Category.Contains(Filter, StringComparison.OrdinalIgnoreCase)
            || row.Action.Contains(Filter, StringComparison.OrdinalIgnoreCase)
            || row.Subject.Contains(Filter, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Writes the log's markdown rendering to a file the user picks with the
    /// file dialog.
    /// </summary>
    [RelayCommand]
    private async Task ExportMarkdownAsync()
    {
        // Invariant culture keeps the local-time stamp in ASCII digits whatever the UI culture is.
        var suggested = string.Create(
            CultureInfo.InvariantCulture,
            $"garneno-audit-{DateTime.Now:yyyyMMdd-HHmmss}.md");
        var path = await _fileDialogService.SaveFileAsync(
            "Export audit log",
            suggested,
            [new FilePickerFileType("Markdown") { Patterns = ["*.md"] }]).ConfigureAwait(true);
        // A null or empty path means the dialog was cancelled, so nothing is written.
        if (string.IsNullOrEmpty(path))
        {
            return;
        }

        // This exports the whole log as rendered by the log itself, not the filtered rows.
        // Encoding.UTF8 writes a byte-order mark at the start of the file.
        await File.WriteAllTextAsync(path, _auditLog.RenderMarkdown(), Encoding.UTF8).ConfigureAwait(true);
    }

    /// <summary>
    /// UI-thread listener for <see cref="IAuditLog.EntryAdded"/>: records the
    /// entry and, when it passes both filters, appends it to the list.
    /// </summary>
    private void OnEntryAdded(object? sender, AuditEntryEventArgs e)
    {
        // The events may be raised off the UI thread, and Entries is bound to the view. The
        // handler therefore re-posts itself with the same arguments and returns without touching
        // any state.
        if (!Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.Post(() => OnEntryAdded(sender, e));
            return;
        }

        var row = new AuditEntryRow(e.Entry);
        _all.Add(row);
        TrackCategory(row.Category);
        if (PassesFilter(row))
        {
            Entries.Add(row);
        }

        // Keep the unfiltered list within the mirror's capacity.
        RemoveHeadRows(_all.Count - _mirrorCapacity);

        // Pick up the session file path once the log knows it.
        if (SessionFilePath is null && _auditLog.CurrentSessionFilePath is not null)
        {
            // The path is taken once, the first time the log reports one. A later change isn't
            // picked up here.
            SessionFilePath = _auditLog.CurrentSessionFilePath;
        }

        // Count text changes on every append and trim, even when the row is filtered out.
        OnPropertyChanged(nameof(EntryCountDisplay));
    }

    /// <summary>
    /// UI-thread listener for <see cref="IAuditCaptureDiagnostics.EntriesTrimmed"/>:
    /// the mirror evicted its oldest rows, so drop the panel's matching head
    /// rows to keep its row set aligned with the mirror.
    /// </summary>
    private void OnEntriesTrimmed(object? sender, AuditEntriesTrimmedEventArgs e)
    {
        // This re-posts to the UI thread for the same reason as OnEntryAdded.
        if (!Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.Post(() => OnEntriesTrimmed(sender, e));
            return;
        }

        // Math.Min keeps RemoveRange from throwing when the log reports more evictions than the
        // panel holds.
        RemoveHeadRows(Math.Min(e.RemovedCount, _all.Count));
        OnPropertyChanged(nameof(EntryCountDisplay));
    }

    /// <summary>
    /// Drops <paramref name="count" /> rows from the head of the unfiltered
    /// list (the oldest), keeping the visible <see cref="Entries" /> in step:
    /// filtered-out rows leave only the count, filtered-in rows come off the
    /// front of the visible list too (filters preserve order).
    /// </summary>
    private void RemoveHeadRows(int count)
    {
        if (count <= 0)
        {
            return;
        }

        var visibleRemoved = 0;
        for (var i = 0; i < count; i++)
        {
            // The count is taken before RemoveRange, while the indices still address the rows
            // being dropped. It relies on Entries being exactly _all through the current filters,
            // in the same order. For example, dropping 2 head rows where only the second passes
            // the filters removes 1 row from the front of Entries.
            if (PassesFilter(_all[i]))
            {
                visibleRemoved++;
            }
        }

        _all.RemoveRange(0, count);
        // The Entries.Count guard keeps RemoveAt(0) from throwing if the visible list holds fewer
        // rows than were counted.
        for (var i = 0;
             i < visibleRemoved && Entries.Count > 0;
             i++)
        {
            Entries.RemoveAt(0);
        }
    }
}
