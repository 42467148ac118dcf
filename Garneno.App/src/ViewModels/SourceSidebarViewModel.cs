using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Garneno.Config;
using Garneno.Core.Models;
using Garneno.Core.Sessions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Garneno.App.ViewModels;

/// <summary>
/// Ref: FR-001.6, FR-004.6-.7 — sidebar lists opened sources; filter by source.
/// Displays UTC overlap banner when 2+ sources are loaded.
/// </summary>
public sealed partial class SourceSidebarViewModel : ObservableObject
{
    private const int PreviewCancellationPollInterval = 4096;

    private readonly ISessionManager _sessionManager;
    private readonly Action<Guid?> _filterBySource;
    private readonly ILogger _logger;
    private readonly TimeProvider _clock;
    private readonly SearchDebouncer _filterDebounce = new();
    private CancellationTokenSource? _previewCts;

    public ObservableCollection<SourceDisplayItem> OpenSources { get; } = new();

    public ObservableCollection<SourceDisplayItem> FilteredOpenSources { get; } = new();

    /// <summary>
    /// Config sources loaded in the session, one row per source with a distinct
    /// display label.
    /// </summary>
    public ObservableCollection<ConfigSourceRow> ConfigSources { get; } = new();

    [ObservablePropertyAttribute] private ConfigSourceRow? _selectedConfigSource;

    [ObservablePropertyAttribute]
    private SourceDisplayItem? _selectedSource;

    [ObservablePropertyAttribute]
    [NotifyPropertyChangedFor(nameof(IsOverlapBannerVisible))]
    [NotifyPropertyChangedFor(nameof(OverlapBannerText))]
    private int _loadedSourceCount;

    [ObservablePropertyAttribute] private string _fileFilter = string.Empty;

    private bool _isRebuildingProjection;

    [RelayCommand]
    public void ClearFileFilter() => FileFilter = string.Empty;

    /// <summary>
    /// Awaitable handle for the sidebar's (possibly asynchronous) line-preview pass. Completes
    /// after the previews are published, or without publishing when a later rebuild supersedes
    /// the pass or it loses a collection-modified race. Tests and callers await this rather than
    /// guessing with a poll loop.
    /// </summary>
    public Task TimestampPreviewTask { get; private set; } = Task.CompletedTask;

    /// <summary>
    /// Debounce window applied to <see cref="FileFilter"/> changes (NFR-006.33 — typing into
    /// the sidebar file filter must not trigger a rebind per keystroke). Internal settable so
    /// tests can use a zero window.
    /// </summary>
    internal TimeSpan FilterDebounceInterval { get; set; } = TimeSpan.FromMilliseconds(150);

    /// <summary>
    /// Reacts to file-filter edits with a debounced projection rebuild (NFR-006.33): each
    /// keystroke resets a trailing-edge timer so a typing burst produces one rebuild after the
    /// user pauses. Clearing the filter applies immediately — restoring the full file list is
    /// never artificially delayed.
    /// </summary>
    partial void OnFileFilterChanged(string value)
    {
        // Whitespace-only text counts as empty here and in the projection, so it also applies at
        // once instead of waiting for the debounce.
        if (string.IsNullOrWhiteSpace(value))
        {
            _filterDebounce.CancelPending();
            RebuildFilteredOpenSources();
            return;
        }

        _filterDebounce.Schedule(FilterDebounceInterval, _clock, RebuildFilteredOpenSources);
    }

    /// <summary>
    /// Applies the selected row as the source filter, except while the filtered projection is
    /// being rebuilt.
    /// </summary>
    partial void OnSelectedSourceChanged(SourceDisplayItem? value)
    {
        if (_isRebuildingProjection)
        {
            return;
        }

        _filterBySource(value?.SourceId);
    }

    public SourceSidebarViewModel(
        ISessionManager sessionManager,
        Action<Guid?> filterBySource,
        ILogger? logger = null,
        TimeProvider? clock = null)
    {
        ArgumentNullException.ThrowIfNull(sessionManager);
        ArgumentNullException.ThrowIfNull(filterBySource);
        _sessionManager = sessionManager;
        _filterBySource = filterBySource;
        _logger = logger ?? NullLogger.Instance;
        _clock = clock ?? TimeProvider.System;
        OpenSources.CollectionChanged += (_, _) =>
        {
            // ObservableCollection.Count isn't a bindable property; notify explicitly
            // whenever sources arrive or are cleared so bindings on HasOpenSources react.
            OnPropertyChanged(nameof(HasOpenSources));
            RebuildFilteredOpenSources();
        };
        ConfigSources.CollectionChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(HasConfigSources));
            OnPropertyChanged(nameof(ConfigCountLabel));
        };
    }

    /// <summary>
    /// Test synchronization seam (NFR-006.33): awaitable while a debounced rebuild is pending
    /// or running; already completed otherwise.
    /// </summary>
    internal Task FilterRecomputeInFlight => _filterDebounce.InFlight;

    public string FilterCountText => !string.IsNullOrWhiteSpace(FileFilter)
        ? string.Create(CultureInfo.InvariantCulture, $"{FilteredOpenSources.Count} of {OpenSources.Count} files")
        : string.Empty;

    private void RebuildFilteredOpenSources()
    {
        SourceDisplayItem? selected = SelectedSource;
        // The flag stops OnSelectedSourceChanged from pushing a source filter while items are
        // cleared and re-added and the selection is restored.
        _isRebuildingProjection = true;
        try
        {
            FilteredOpenSources.Clear();
            bool showAll = string.IsNullOrWhiteSpace(FileFilter);

            foreach (SourceDisplayItem item in OpenSources)
            {
                if (showAll || MatchesFileFilter(item))
                {
                    FilteredOpenSources.Add(item);
                }
            }

            // A row replaced by a new instance for the same source keeps the selection.
            if (selected != null && selected.SourceId != Guid.Empty && !FilteredOpenSources.Contains(selected))
            {
                Guid selectedId = selected.SourceId;
                selected = FilteredOpenSources.FirstOrDefault(s => s.SourceId == selectedId) ?? selected;
            }

            // Restoring the selection inside the guarded block keeps the list selection while
            // leaving the active source filter unchanged.
            if (selected != null && FilteredOpenSources.Contains(selected))
            {
                SelectedSource = selected;
            }
        }
        finally
        {
            _isRebuildingProjection = false;
        }

        // When the previous selection is filtered out, clearing SelectedSource raises the filter
        // reset itself; if the binding had already nulled it during Clear, the filter is reset
        // directly so it is never left pointing at a hidden row.
        if (selected != null && !FilteredOpenSources.Contains(selected))
        {
            if (SelectedSource != null)
            {
                SelectedSource = null;
            }
            else
            {
                _filterBySource(null);
            }
        }

        // FilterCountText depends on both collections and the filter text, none of which notify
        // for it, so it is raised by hand after every rebuild.
        OnPropertyChanged(nameof(FilterCountText));
    }

    private bool MatchesFileFilter(SourceDisplayItem item)
    {
        string filter = FileFilter.Trim();
        return item.DisplayName.Contains(filter, StringComparison.OrdinalIgnoreCase)
            || item.FilePath.Contains(filter, StringComparison.OrdinalIgnoreCase);
    }

    public IReadOnlyList<LogSource> CurrentSources => _sessionManager.Sources;

    public bool HasOpenSources => OpenSources.Count > 0;

    /// <summary>
    /// True when at least one config source is loaded — drives the ConfigSourcePicker's
    /// visibility (NFR-006.14: never shown for log-only sources).
    /// </summary>
    public bool HasConfigSources => ConfigSources.Count > 0;

    /// <summary>
    /// Compact label for the icon-button's AutomationProperties and tooltip ("3 configs").
    /// </summary>
    public string ConfigCountLabel => ConfigSources.Count switch
    {
        0 => string.Empty,
        1 => "1 config",
        _ => string.Create(CultureInfo.InvariantCulture, $"{ConfigSources.Count} configs"),
    };

    /// <summary>
    /// Rebuilds <see cref="ConfigSources"/> from the session's loaded config sources. Distinct
    /// chip labels are ensured (NFR-006.7.3) so an SSH dump and a local archive that share a
    /// filename never collide. Preserves the picker's current selection across the rebuild when
    /// the same source is still loaded.
    /// </summary>
    public void RebuildConfigSources(IReadOnlyList<ConfigSource> sources)
    {
        ArgumentNullException.ThrowIfNull(sources);

        Guid? previouslySelected = SelectedConfigSource?.SourceId;
        ConfigSources.Clear();

        IReadOnlyList<string> labels = BuildDistinctConfigLabels(sources);
        // Labels are built in the same order as sources, so index i of each list refers to the
        // same source.
        for (int i = 0; i < sources.Count; i++)
        {
            ConfigSources.Add(new ConfigSourceRow(sources[i], labels[i]));
        }

        // Restore the picker's prior selection when its source is still loaded; otherwise
        // fall back to first-added.
        ConfigSourceRow? restored = previouslySelected == null
            ? null
            : ConfigSources.FirstOrDefault(r => r.SourceId == previouslySelected.Value);
        // If the prior source is gone, or nothing was selected, the first row is chosen; with no
        // rows the selection becomes null.
        SelectedConfigSource = restored ?? (ConfigSources.Count > 0 ? ConfigSources[0] : null);
    }

    /// <summary>
    /// Builds chip labels guaranteed distinct even when source names collide — the same
    /// archive filename arriving both as an SSH-script dump and as a locally-opened archive
    /// (NFR-006.7.3): colliding entries get a trailing parent-directory segment, widening
    /// until distinct; a residual collision falls back to the positional index.
    /// </summary>
    internal static IReadOnlyList<string> BuildDistinctConfigLabels(IReadOnlyList<ConfigSource> sources)
    {
        ArgumentNullException.ThrowIfNull(sources);

        string[] labels = new string[sources.Count];
        for (int i = 0; i < sources.Count; i++)
        {
            labels[i] = sources[i].DisplayName;
        }

        // Each pass widens the suffix by one parent segment for entries still colliding, up to
        // four segments; an entry whose directory is too shallow keeps its previous label for that
        // pass.
        for (int depth = 1; depth <= 4; depth++)
        {
            List<int> colliding = FindCollidingIndexes(labels);
            if (colliding.Count == 0)
            {
                return labels;
            }

            foreach (int index in colliding)
            {
                string? suffix = TakeTrailingSegments(Path.GetDirectoryName(sources[index].FilePath), depth);
                if (suffix != null)
                {
                    // The suffix is always appended to the bare display name, not to the previous
                    // label, so widening replaces rather than stacks suffixes.
                    labels[index] = string.Create(CultureInfo.InvariantCulture, $"{sources[index].DisplayName}  —  {suffix}");
                }
            }
        }

        // Residual collision (identical filename in the identical directory, e.g. a host
        // dumped twice): positional index keeps chips visually distinct and stable.
        foreach (int index in FindCollidingIndexes(labels))
        {
            // The index suffix is one-based and positional, so a label can change if the source
            // order changes between rebuilds.
            labels[index] = string.Create(CultureInfo.InvariantCulture, $"{labels[index]} (#{index + 1})");
        }

        return labels;
    }

    private static List<int> FindCollidingIndexes(string[] labels)
    {
        // Collisions are counted case-insensitively, so names differing only in letter case still
        // get widened.
        Dictionary<string, int> counts = new(StringComparer.OrdinalIgnoreCase);
        foreach (string label in labels)
        {
            counts[label] = counts.GetValueOrDefault(label) + 1;
        }

        List<int> indexes = [];
        for (int i = 0; i < labels.Length; i++)
        {
            if (counts[labels[i]] > 1)
            {
                indexes.Add(i);
            }
        }

        return indexes;
    }

    /// <summary>Last <paramref name="count"/> path segments of a directory, joined with '/'.</summary>
    private static string? TakeTrailingSegments(string? directory, int count)
    {
        if (string.IsNullOrEmpty(directory))
        {
            return null;
        }

        // Backslashes are normalised first so Windows and SSH-style paths split the same way.
        string[] segments = directory.Replace('\\', '/')
            .Split('/', StringSplitOptions.RemoveEmptyEntries);
        // A directory with fewer segments than requested yields null; for "/var/log/app" and count
        // 2 the result is "log/app".
        return segments.Length >= count ? string.Join('/', segments[^count..]) : null;
    }

    /// <summary>Empties both the rebuilt collection and the picker's selection.</summary>
    public void ClearConfigSources()
    {
        // The selection is cleared before the rows so the picker never holds a row that is no
        // longer listed.
        SelectedConfigSource = null;
        ConfigSources.Clear();
    }

    public bool IsOverlapBannerVisible => LoadedSourceCount >= 2;

    public string OverlapBannerText => ComputeOverlapBannerText();

    /// <summary>
    /// True when a source's timezone is unparsed, inferred, or flagged ambiguous (FR-002.6)
    /// — i.e. its parsed times are built on a fallback the user must confirm before relying
    /// on them. Shared by sidebar rows ("⚠ needs tz") and the overlap banner.
    /// </summary>
    public static bool IsUnconfirmedTimezone(LogSource source)
    {
        ArgumentNullException.ThrowIfNull(source);
        return source.Timezone.Confidence is TimezoneConfidence.Unparsed
            or TimezoneConfidence.Inferred
            || source.Timezone.IsAmbiguous;
    }

    public IReadOnlyList<LogSource> UnconfirmedTimezoneSources =>
        [.. CurrentSources.Where(IsUnconfirmedTimezone)];

    private string ComputeOverlapBannerText()
    {
        IReadOnlyList<LogSource> sources = CurrentSources;
        if (sources.Count < 2)
        {
            return string.Empty;
        }

        // FR-002.6 / FR-004.6: a captured window must never rest on timestamps whose
        // timezone is not confirmed — while any source is unconfirmed the banner stays
        // pending and names how many sources still need a timezone.
        int pending = sources.Count(IsUnconfirmedTimezone);
        // Pending takes precedence over every range check, so no overlap or no-overlap verdict is
        // shown while any source is unconfirmed.
        if (pending > 0)
        {
            string label = pending == 1 ? "1 source" : string.Create(CultureInfo.InvariantCulture, $"{pending} sources");
            return string.Create(CultureInfo.InvariantCulture,
                $"⏳ Overlap pending: {label} need a confirmed timezone — right-click a source to set it.");
        }

        // Sources missing either bound are left out of all range math, which is why the
        // null-forgiving reads below cannot fail.
        List<LogSource> timed = sources.Where(s =>
            s.TimeRangeStartUtc.HasValue && s.TimeRangeEndUtc.HasValue).ToList();
        if (timed.Count < 2)
        {
            return "⏳ Overlap pending: at least two sources must have parsed timestamps";
        }

        DateTimeOffset latestStart = timed.Max(s => s.TimeRangeStartUtc!.Value);
        DateTimeOffset earliestEnd = timed.Min(s => s.TimeRangeEndUtc!.Value);
        // The window shared by all sources runs from the latest start to the earliest end; for
        // ranges 10:00–12:00 and 11:00–13:00 it is 11:00–12:00, and it is empty once the latest
        // start passes the earliest end.
        if (latestStart <= earliestEnd)
        {
            return string.Create(CultureInfo.InvariantCulture,
                $"✓ Confirmed overlap: {latestStart:yyyy-MM-dd HH:mm} → {earliestEnd:yyyy-MM-dd HH:mm} UTC (parsed from log entries)");
        }

        // No window covered by ALL sources, but does at least one pair of sources overlap
        // (FR-004.6)? Clock skew between sources is a normal forensic finding, not a
        // correctness failure, so it is reported as partial rather than "no overlap".
        if (AnyPairOverlaps(timed))
        {
            DateTimeOffset earliestStart = timed.Min(s => s.TimeRangeStartUtc!.Value);
            DateTimeOffset latestEnd = timed.Max(s => s.TimeRangeEndUtc!.Value);
            return string.Create(CultureInfo.InvariantCulture,
                $"✓ Partial overlap: sources span {earliestStart:yyyy-MM-dd HH:mm} → {latestEnd:yyyy-MM-dd HH:mm} UTC — cross-source correlation available (some cover narrower windows)");
        }

        return "⚠ No overlap — the loaded sources do not share a common time window";
    }

    private static bool AnyPairOverlaps(List<LogSource> sources)
    {
        for (int i = 0; i < sources.Count; i++)
        {
            DateTimeOffset startI = sources[i].TimeRangeStartUtc!.Value;
            DateTimeOffset endI = sources[i].TimeRangeEndUtc!.Value;
            for (int j = i + 1; j < sources.Count; j++)
            {
                // Two closed ranges overlap when each starts no later than the other ends;
                // touching endpoints count as overlap.
                if (startI <= sources[j].TimeRangeEndUtc!.Value &&
                    sources[j].TimeRangeStartUtc!.Value <= endI)
                {
                    return true;
                }
            }
        }

        return false;
    }

    public void RebuildSidebar(
        IReadOnlyList<LogSource> sources,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(sources);
        // Clearing the selection first drops any source filter before rows are replaced.
        SelectedSource = null;

        HashSet<Guid> outlierSourceIds = DetectTemporalOutliers(sources);
        List<Guid> addedSourceIds = new(sources.Count);

        foreach (LogSource src in sources)
        {
            int surrogateIndex = -1;
            for (int i = 0; i < OpenSources.Count; i++)
            {
                // A row with an empty id is a placeholder for a file still loading; it is matched
                // by path case-insensitively and replaced in place, so its list position is kept.
                if (OpenSources[i].SourceId == Guid.Empty &&
                    string.Equals(OpenSources[i].FilePath, src.FilePath, StringComparison.OrdinalIgnoreCase))
                {
                    surrogateIndex = i;
                    break;
                }
            }

            var item = new SourceDisplayItem(src, outlierSourceIds.Contains(src.Id));

            if (surrogateIndex >= 0)
            {
                OpenSources[surrogateIndex] = item;
                addedSourceIds.Add(src.Id);
            }
            else if (!OpenSources.Any(s => s.SourceId == src.Id))
            {
                OpenSources.Add(item);
                addedSourceIds.Add(src.Id);
            }
        }

        // The previous pass is cancelled before a new one starts, so an older, slower pass cannot
        // overwrite newer previews.
        CancellationTokenSource? previous = _previewCts;
        if (previous is not null)
        {
            previous.Cancel(); // supersede any in-flight pass; its worker aborts at the next poll
            previous.Dispose();
        }

        // Linking to the caller's token lets either the caller or the next rebuild stop this pass.
        _previewCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        TimestampPreviewTask = PopulateTimestampPreviewsAsync(addedSourceIds, _previewCts.Token);
    }

    /// <summary>
    /// Builds first/last-line previews off the calling thread with one shared pass over the
    /// session lines, publishing them on resume. Lines may be appended concurrently by an
    /// incremental load, so the enumeration can lose a collection-modified race; a pass that
    /// loses it, or is superseded by a newer pass through its linked cancellation source,
    /// publishes nothing. FR-004.23.
    /// </summary>
    private async Task PopulateTimestampPreviewsAsync(List<Guid> sourceIds, CancellationToken cancellationToken)
    {
        if (sourceIds.Count == 0)
        {
            return;
        }

        // The list is read once on the UI thread and then enumerated on a worker thread, so
        // concurrent appends surface as the InvalidOperationException handled below.
        IReadOnlyList<LogLine> lines = _sessionManager.Lines;

        Dictionary<Guid, string> previews;
        try
        {
            // The await resumes on the captured context (UI thread), since OpenSources rows
            // are updated after resume.
            previews = await Task.Run(
                () => BuildTimestampPreviews(sourceIds, lines, cancellationToken),
                cancellationToken).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            return; // a newer rebuild superseded this pass — nothing to publish
        }
        catch (InvalidOperationException ex)
        {
            // FR-005.5: the enumeration lost a collection-modified race with the incremental
            // load's per-line appends — a point-in-time condition expected to resolve by the next
            // rebuild. Rows keep their current previews and the condition is logged; never blank
            // the sidebar. (IndexOutOfRange / NRE are real defects and not swallowed.)
            LogPreviewPassLostRace(_logger, ex);
            return;
        }

        // Previews are matched by source id, so a row replaced or removed while the pass ran is
        // simply not updated.
        foreach (SourceDisplayItem item in OpenSources)
        {
            if (previews.TryGetValue(item.SourceId, out string? preview))
            {
                item.TimestampPreview = preview;
            }
        }
    }

    /// <summary>
    /// One snapshot walk for all added sources, tracking first-5 and last-5 per source
    /// instead of allocating the full session snapshot plus a per-source LINQ pair. Polls
    /// cancellation (4096-line cadence) so a superseded pass stops early.
    /// </summary>
    private static Dictionary<Guid, string> BuildTimestampPreviews(
        List<Guid> sourceIds,
        IReadOnlyList<LogLine> lines,
        CancellationToken cancellationToken)
    {
        Dictionary<Guid, PreviewAccumulator> accumulators = new(sourceIds.Count);
        foreach (Guid id in sourceIds)
        {
            accumulators[id] = new PreviewAccumulator();
        }

        long scanned = 0;
        foreach (LogLine line in lines)
        {
            // The token is checked only every 4096 lines, so a superseded pass may scan up to 4095
            // more lines before it throws.
            if (++scanned % PreviewCancellationPollInterval == 0)
            {
                cancellationToken.ThrowIfCancellationRequested();
            }

            // Lines of sources not added by this rebuild have no accumulator and are skipped, so
            // only new or replaced rows get a preview.
            if (accumulators.TryGetValue(line.Ref.SourceId, out PreviewAccumulator? accumulator))
            {
                accumulator.Add(line);
            }
        }

        Dictionary<Guid, string> previews = new(sourceIds.Count);
        foreach ((Guid id, PreviewAccumulator accumulator) in accumulators)
        {
            previews[id] = accumulator.BuildPreview();
        }

        return previews;
    }

    private sealed class PreviewAccumulator
    {
        private const int EdgeCount = 5;

        private readonly List<LogLine> _first = new(EdgeCount);
        private readonly LogLine[] _lastRing = new LogLine[EdgeCount];
        private long _count;

        public void Add(LogLine line)
        {
            if (_first.Count < EdgeCount)
            {
                _first.Add(line);
            }

            // The ring slot is the running count modulo 5, so after 12 lines slots 0..4 hold lines
            // 10, 11, 7, 8, 9 and the last five are read back from index _count - 5 upward.
            _lastRing[_count % EdgeCount] = line;
            _count++;
        }

        public string BuildPreview()
        {
            if (_count == 0)
            {
                return "(no lines parsed — preview unavailable)";
            }

            StringBuilder sb = new();
            sb.AppendLine("First lines:");
            foreach (LogLine line in _first)
            {
                AppendLineSummary(sb, line);
            }

            // The "Last lines" block appears only past 10 lines, so the two blocks never repeat a
            // line; with 7 lines only the first five are shown and lines 6 and 7 appear in neither
            // block.
            if (_count > EdgeCount + EdgeCount)
            {
                sb.AppendLine();
                sb.AppendLine("Last lines:");
                // Indices stay as long because _count can exceed int range on very large sources;
                // the modulo keeps the slot within 0..4.
                for (long i = _count - EdgeCount; i < _count; i++)
                {
                    AppendLineSummary(sb, _lastRing[i % EdgeCount]);
                }
            }

            // TrimEnd removes the newline left by the last AppendLine.
            return sb.ToString().TrimEnd();
        }
    }

    private static void AppendLineSummary(StringBuilder sb, LogLine line)
    {
        // Lines over 100 characters are cut to 99 plus an ellipsis, keeping each summary at 100
        // characters.
        string text = line.Text.Length > 100 ? string.Create(CultureInfo.InvariantCulture, $"{line.Text[..99]}…") : line.Text;
        sb.AppendLine(CultureInfo.InvariantCulture, $"  [{line.Ref.LineNumber}] {text}");
    }

    /// <summary>
    /// Applies a user-chosen timezone override to one source after the initial load
    /// (ref FR-002.5), re-deriving its parsed timestamps, time range, and evidence
    /// snapshot without re-reading the file (FR-002.12), then refreshes the source's row.
    /// </summary>
    public async Task<TimezoneReinterpretationResult> ConfirmSourceTimezoneAsync(
        Guid sourceId,
        TimeZoneInfo userOverride,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(userOverride);

        TimezoneReinterpretationResult result =
            await _sessionManager.ReinterpretSourceTimezoneAsync(sourceId, userOverride, ct).ConfigureAwait(true);
        // The source is looked up again after reinterpretation so the row shows the updated
        // timezone and range; if it is no longer in the session the row is left as is.
        LogSource? updated = CurrentSources.FirstOrDefault(s => s.Id == sourceId);
        RefreshSourceRow(sourceId, updated);
        return result;
    }

    /// <summary>
    /// Resolves which sources a timezone confirmation applies to (FR-002.6): the
    /// right-clicked source alone, or that source plus every other source still
    /// awaiting confirmation — the banner's bulk "Apply to all remaining" gesture —
    /// primary first. Pure so the bulk policy is pinned without a UI harness.
    /// </summary>
    public IReadOnlyList<Guid> ResolveTimezoneConfirmTargets(Guid primarySourceId, bool applyToAll)
    {
        if (!applyToAll)
        {
            return [primarySourceId];
        }

        // The primary id is always first and is not repeated, even when it is itself unconfirmed.
        List<Guid> targets = [primarySourceId];
        targets.AddRange(UnconfirmedTimezoneSources.Select(s => s.Id)
            .Where(id => id != primarySourceId));
        return targets;
    }

    /// <summary>
    /// Confirms the timezone of each listed source in turn (FR-002.6) and returns the
    /// lowest outcome among them.
    /// </summary>
    public async Task<TimezoneReinterpretationResult> ConfirmSourcesTimezoneAsync(
        IReadOnlyList<Guid> sourceIds,
        TimeZoneInfo userOverride,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(sourceIds);
        ArgumentNullException.ThrowIfNull(userOverride);

        // The result starts at Applied and only moves lower, so an empty id list returns Applied,
        // and one worse outcome sets the overall result whatever order the sources run in.
        TimezoneReinterpretationResult landed = TimezoneReinterpretationResult.Applied;
        foreach (Guid sourceId in sourceIds)
        {
            // Sources are confirmed one after another, not in parallel, so each reinterpretation
            // and row refresh finishes before the next starts.
            TimezoneReinterpretationResult result =
                await ConfirmSourceTimezoneAsync(sourceId, userOverride, ct).ConfigureAwait(true);
            if (result < landed)
            {
                landed = result;
            }
        }

        return landed;
    }

    private void RefreshSourceRow(Guid sourceId, LogSource? updated)
    {
        if (updated is null)
        {
            return;
        }

        for (int i = 0; i < OpenSources.Count; i++)
        {
            if (OpenSources[i].SourceId == sourceId)
            {
                // The outlier flag is kept from the old row, not recomputed, so a timezone change
                // alone never changes the divergence marker.
                bool wasOutlier = OpenSources[i].IsTemporallyDivergent;
                OpenSources[i] = new SourceDisplayItem(updated, wasOutlier)
                {
                    // The line text is unchanged, so the existing preview carries over.
                    TimestampPreview = OpenSources[i].TimestampPreview,
                    // The load's stages and the type it detected (written on the row, not on the
                    // source) carry over too: a timezone change redoes neither.
                    ReadOutcome = OpenSources[i].ReadOutcome,
                    TypeOutcome = OpenSources[i].TypeOutcome,
                    AiOutcome = OpenSources[i].AiOutcome,
                    ReadSkipReason = OpenSources[i].ReadSkipReason,
                    TypeSkipReason = OpenSources[i].TypeSkipReason,
                    AiSkipReason = OpenSources[i].AiSkipReason,
                    DetectedSubtype = OpenSources[i].DetectedSubtype,
                    DetectionConfidence = OpenSources[i].DetectionConfidence,
                    DetectedSubtypeDescription = OpenSources[i].DetectedSubtypeDescription,
                    Stage = OpenSources[i].Stage,
                };
                break;
            }
        }

        // The banner depends on session sources, which notify nothing here, so it is raised after
        // every confirmation.
        OnPropertyChanged(nameof(IsOverlapBannerVisible));
        OnPropertyChanged(nameof(OverlapBannerText));
    }

    private static HashSet<Guid> DetectTemporalOutliers(IReadOnlyList<LogSource> sources)
    {
        List<(Guid Id, int Year)> timed = sources
            .Where(s => s.TimeRangeStartUtc.HasValue)
            .Select(s => (s.Id, Year: s.TimeRangeStartUtc!.Value.Year))
            .ToList();
        // With fewer than two timed sources there is nothing to compare, so no source is marked
        // divergent.
        if (timed.Count < 2)
        {
            return new HashSet<Guid>();
        }

        // Ties in year frequency resolve to whichever group comes first, since OrderByDescending
        // is stable and groups keep first-seen order.
        int modalYear = timed.GroupBy(x => x.Year).OrderByDescending(g => g.Count()).First().Key;
        // A source is flagged only when its start year differs from the modal year by more than
        // one; with starts in 2023, 2023 and 2026 only the 2026 source is flagged.
        return timed.Where(x => Math.Abs(x.Year - modalYear) > 1).Select(x => x.Id).ToHashSet();
    }

    [LoggerMessage(EventId = 1, Level = LogLevel.Warning,
        Message = "[sidebar:preview] tooltip pass lost a collection-modified race with an incremental load; previews stay at their loading default until the next rebuild")]
    private static partial void LogPreviewPassLostRace(ILogger logger, Exception ex);
}
