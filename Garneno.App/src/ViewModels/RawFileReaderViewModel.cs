using System.Collections.ObjectModel;
using System.Globalization;
using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Garneno.App.Services;
using Garneno.App.Viewer;
using Garneno.App.Viewer.Search;

namespace Garneno.App.ViewModels;

/// <summary>
/// The raw file reader: one text file exactly as it is on disk, read through a
/// <see cref="RawFileLineIndex"/> so only the lines on screen are ever decoded. Go to line, wrap,
/// bookmarks, copy, the find bar (<see cref="SearchBar"/>) and the results dock (matches with
/// context, bookmarks, and the panel's shared Find in Files). Lines are addressed by their
/// 0-based segment ordinal, the same address the search engine's hits carry.
/// </summary>
public sealed partial class RawFileReaderViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Size of the reader's line cache, in lines.
    /// </summary>
    private const int CacheLines = 10_000;

    private readonly IClipboardService? _clipboard;
    private readonly BookmarkSet _bookmarks = new();
    // Extra context lines for single matches, widened or narrowed with Ctrl+Up / Ctrl+Down.
    private readonly Dictionary<long, int> _contextOverrides = [];
    private RawFileLineIndex? _index;
    private RawFileLineReader? _reader;
    private LineSearchEngine? _engine;
    private IReadOnlyList<long> _selection = [];
    /// <summary>
    /// -1 means no current line; SelectionOrCurrent then falls back to an empty list.
    /// </summary>
    private long _currentOrdinal = -1;
    // A reveal asked for before the index reached its line waits here; the lock keeps a reveal
    // from another thread from slipping between the build's end and its check of this field.
    private readonly Lock _revealLock = new();
    /// <summary>
    /// Only the latest waiting reveal is kept.
    /// </summary>
    private long? _pendingReveal;
    /// <summary>
    /// Checked after each await in InitializeAsync and in PublishLineCount, since a build or
    /// progress report can end after Dispose.
    /// </summary>
    private bool _disposed;

    public RawFileReaderViewModel(
        string filePath,
        string displayName,
        TimeProvider? clock = null,
        IClipboardService? clipboard = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);
        ArgumentException.ThrowIfNullOrWhiteSpace(displayName);
        FilePath = filePath;
        DisplayName = displayName;
        _clipboard = clipboard;
        // The engine exists once the index is built; until then the bar reports "still opening".
        SearchBar = new ViewerSearchBarViewModel(() => _engine!, clock);
        SearchBar.CurrentMatchChanged += OnCurrentMatchChanged;
        SearchBar.MatchesChanged += OnMatchesChanged;
        // Rows are built only for published ordinals, and counts are published only once _index
        // and _reader are set, so BuildSlot may assume both.
        Lines = new ViewerLineCollection(ordinal => BuildSlot(ordinal, isContextRow: false));
    }

    public static string FileMissingBannerText
        => "This file is no longer on disk (extracted archive contents are temporary). Lines already read stay; the rest can't be shown.";

    /// <summary>Raised when a line should be scrolled into view.</summary>
    public event EventHandler<ViewerJumpRequestedEventArgs>? JumpToLineRequested;

    public string FilePath { get; }

    public string DisplayName { get; }

    public ViewerSearchBarViewModel SearchBar { get; }

    /// <summary>The panel-wide Find in Files this reader shows in its dock; null in a pop-out
    /// window, which hides that tab.</summary>
    public FindInFilesViewModel? FindInFiles { get; init; }

    public bool HasFindInFiles => FindInFiles is not null;

    /// <summary>The file's lines, realized on demand for the visible rows.</summary>
    public ViewerLineCollection Lines { get; }

    public ObservableCollection<ViewerLineSlot> MatchLines { get; } = [];

    public ObservableCollection<ViewerLineSlot> BookmarkLines { get; } = [];

    /// <summary>
    /// The choices for ContextLines, lines either side of each match.
    /// </summary>
    public IReadOnlyList<int> ContextLineOptions { get; } = [0, 1, 2, 3, 5, 10];

    [ObservableProperty]
    private ViewerIndexState _indexState = ViewerIndexState.Indexing;

    [ObservableProperty]
    private string _goToLineText = string.Empty;

    [ObservableProperty]
    private bool _wrapLines;

    [ObservableProperty]
    private string _statusMessage = string.Empty;

    [ObservableProperty]
    private bool _statusIsError;

    [ObservableProperty]
    private bool _currentFileMissing;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DockTabIndex))]
    private ReadDockTab _selectedDockTab;

    [ObservableProperty]
    private int _selectedMatchIndex = -1;

    [ObservableProperty]
    private int _contextLines;

    /// <summary>The dock's TabControl index for <see cref="SelectedDockTab"/>.</summary>
    public int DockTabIndex
    {
        // The ReadDockTab values are the tab positions, in the same order.
        get => (int)SelectedDockTab;
        set
        {
            // The TabControl writes -1 while its items are rebuilt; that is no choice of tab.
            if (value >= 0)
            {
                SelectedDockTab = (ReadDockTab)value;
            }
        }
    }

    public bool HasBookmarks => _bookmarks.Count > 0;

    public string BookmarksHeader => _bookmarks.Count == 0
        ? "Bookmarks"
        : string.Create(CultureInfo.InvariantCulture, $"Bookmarks ({_bookmarks.Count:N0})");

    public string BookmarksSummary => _bookmarks.Count == 0
        ? "No bookmarks yet — Ctrl+F2 bookmarks the selected line."
        : string.Create(CultureInfo.InvariantCulture, $"{_bookmarks.Count:N0} bookmarked {(_bookmarks.Count == 1 ? "line" : "lines")} (F2 / Shift+F2 step through them)");

    private bool SelectionIsBookmarked => SelectionOrCurrent().Count > 0 && SelectionOrCurrent().All(_bookmarks.Contains);

    public string BookmarkToggleButtonText => SelectionIsBookmarked ? "Remove bookmark" : "🔖 Bookmark";

    public string BookmarkToggleTooltipText => SelectionIsBookmarked
        ? "Remove the bookmark from the selected lines (Ctrl+F2)."
        : "Bookmark the selected lines (Ctrl+F2).";

    /// <summary>
    /// The header counts hits, and a line can hold several, so it can exceed the number of listed
    /// rows.
    /// </summary>
    public string MatchesHeader => SearchBar.Results.Count == 0
        ? "Matches"
        : string.Create(CultureInfo.InvariantCulture, $"Matches ({SearchBar.TotalHits:N0})");

    public string MatchesSummary => SearchBar.ResultsHeader.Length > 0
        ? SearchBar.ResultsHeader
        : "Find All (Ctrl+Enter) lists every match in this file here.";

    public string MatchesNotice => SearchBar.IsStoppedAtCap
        ? "Only the first matches are listed — narrow the search to see the rest."
        : string.Empty;

    public string SessionStatsText
    {
        get
        {
            var lines = _index?.Count ?? 0;
            var text = IndexState == ViewerIndexState.Indexing
                ? string.Create(CultureInfo.InvariantCulture, $"{DisplayName} · reading… {lines:N0} lines so far")
                : string.Create(CultureInfo.InvariantCulture, $"{DisplayName} · {lines:N0} lines");
            if (_bookmarks.Count > 0)
            {
                text += string.Create(CultureInfo.InvariantCulture, $" · {_bookmarks.Count:N0} bookmarked");
            }
            return text;
        }
    }

    /// <summary>Builds the line index, publishing the lines as they are found. A cancelled build
    /// ends quietly; a file that can't be read leaves the reason in <see cref="StatusMessage"/>.</summary>
    public async Task InitializeAsync(CancellationToken ct)
    {
        try
        {
            // Created on the thread pool. The token only stops Task.Run from starting; Create
            // itself is not told about it.
            var index = await Task.Run(() => RawFileLineIndex.Create(FilePath), ct).ConfigureAwait(true);
            if (_disposed)
            {
                return;
            }
            _index = index;
            // The reader exists before the build, so rows published by progress reports can be
            // read at once.
            _reader = new RawFileLineReader(index, CacheLines);
            // Progress<long> posts to the context it was created on, here the UI thread, so
            // PublishLineCount runs there.
            await index.BuildAsync(new Progress<long>(PublishLineCount), ct).ConfigureAwait(true);
            if (_disposed)
            {
                return;
            }
            // Publishes the final count, since the last progress report may not carry it.
            PublishLineCount(index.Count);
            // The search engine exists only once the whole file is indexed; until then SearchBar
            // must not call its factory.
            _engine = new LineSearchEngine(new ScannableRawFile.IndexLineTextSource(index, _reader));
            long? pending;
            // Ready is set and the waiting reveal read under the same lock RevealOrdinal checks. A
            // reveal either finds Indexing and stores itself before this, or finds Ready and goes
            // straight to the line.
            using (_revealLock.EnterScope())
            {
                IndexState = ViewerIndexState.Ready;
                pending = _pendingReveal;
            }
            OnPropertyChanged(nameof(SessionStatsText));
            if (pending is { } ordinal)
            {
                // Run outside the lock; RevealOrdinal takes it itself.
                RevealOrdinal(ordinal);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            IndexState = ViewerIndexState.Failed;
            // Tells a vanished file, for example extracted archive contents removed, from other
            // read failures, so the missing-file banner shows.
            CurrentFileMissing = !File.Exists(FilePath);
            SetStatus(string.Create(CultureInfo.InvariantCulture, $"Couldn't read {DisplayName}: {ex.Message}"), isError: true);
        }
    }

    public void OpenSearch() => SearchBar.OpenSearch();

    /// <summary>Makes line <paramref name="ordinal"/> the current line and scrolls to it; a line
    /// the index has not reached yet is shown once it has.</summary>
    public void RevealOrdinal(long ordinal)
    {
        // Takes a 0-based ordinal.
        if (ordinal < 0)
        {
            return;
        }
        using (_revealLock.EnterScope())
        {
            if (_index is null || ordinal >= _index.Count)
            {
                // Out-of-range reveals are kept only while indexing; after Ready or Failed they
                // are ignored.
                if (IndexState == ViewerIndexState.Indexing)
                {
                    _pendingReveal = ordinal;
                }
                return;
            }
        }
        _pendingReveal = null;
        _currentOrdinal = ordinal;
        // The revealed line becomes the whole selection.
        _selection = [ordinal];
        NotifySelectionState();
        JumpToLineRequested?.Invoke(this, new ViewerJumpRequestedEventArgs(ordinal));
    }

    /// <summary>The lines selected in the view, by ordinal.</summary>
    public void SetSelection(IReadOnlyList<long> ordinals)
    {
        ArgumentNullException.ThrowIfNull(ordinals);
        _selection = [.. ordinals];
        if (_selection.Count > 0)
        {
            // The first selected line becomes current, the point F2 stepping starts from.
            _currentOrdinal = _selection[0];
        }
        NotifySelectionState();
    }

    /// <summary>
    /// Shows the match-list row at that index; an out-of-range index is ignored.
    /// </summary>
    public void LocateMatch(int index)
    {
        if (index >= 0 && index < MatchLines.Count)
        {
            RevealOrdinal(MatchLines[index].SegmentIndex);
        }
    }

    public void LocateBookmark(int index)
    {
        if (index >= 0 && index < BookmarkLines.Count)
        {
            RevealOrdinal(BookmarkLines[index].SegmentIndex);
        }
    }

    [RelayCommand]
    private void GoToLine()
    {
        var typed = GoToLineText.Trim();
        // Line numbers are 1-based and may include invariant thousands separators, for example
        // "1,234".
        if (!long.TryParse(typed, NumberStyles.Integer | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var line) || line < 1)
        {
            SetStatus("Type a line number of 1 or more.", isError: true);
            return;
        }
        if (_index is null || _index.Count == 0)
        {
            SetStatus("Still opening the file — try again in a moment.", isError: false);
            return;
        }
        // Segments are in line order; a long line's continuation segments share its number, so
        // the first segment at or past the line is where the line starts.
        long lo = 0, hi = _index.Count;
        while (lo < hi)
        {
            // Written this way so lo + hi cannot overflow.
            var mid = lo + ((hi - lo) / 2);
            if (_index.GetSegment(mid).LineNumber < line)
            {
                lo = mid + 1;
            }
            else
            {
                hi = mid;
            }
        }
        if (lo >= _index.Count)
        {
            // The last segment's line number is the file's line count.
            var last = _index.GetSegment(_index.Count - 1).LineNumber;
            SetStatus(string.Create(CultureInfo.InvariantCulture, $"{DisplayName} has {last:N0} lines."), isError: true);
            return;
        }
        SetStatus(string.Empty, isError: false);
        RevealOrdinal(lo);
    }

    [RelayCommand]
    private void ToggleWrap() => WrapLines = !WrapLines;

    [RelayCommand]
    private void ToggleBookmark()
    {
        var targets = SelectionOrCurrent();
        if (targets.Count == 0)
        {
            SetStatus("Select a line to bookmark first.", isError: false);
            return;
        }
        // A selection that is wholly bookmarked is unpinned; otherwise every line in it is pinned.
        var unpin = targets.All(_bookmarks.Contains);
        foreach (var ordinal in targets)
        {
            // Only lines whose state differs from the target flip. With three selected and two
            // bookmarked, only the third is bookmarked.
            if (_bookmarks.Contains(ordinal) == unpin)
            {
                _bookmarks.Toggle(ordinal);
            }
        }
        BookmarksChanged();
    }

    [RelayCommand]
    private void NextBookmark() => StepBookmark(_bookmarks.Next(_currentOrdinal));

    /// <summary>
    /// With no current line, the search starts past every ordinal.
    /// </summary>
    [RelayCommand]
    private void PreviousBookmark() => StepBookmark(_bookmarks.Previous(_currentOrdinal < 0 ? long.MaxValue : _currentOrdinal));

    [RelayCommand]
    private void ClearBookmarks()
    {
        _bookmarks.Clear();
        BookmarksChanged();
    }

    [RelayCommand]
    private Task CopyBookmarksAsync() => CopyAsync(_bookmarks.Ordinals.ToList(), withNumbers: true, "bookmarked");

    [RelayCommand]
    private Task CopySelectionAsync() => CopyAsync(SelectionOrCurrent(), withNumbers: false, "selected");

    [RelayCommand]
    private Task CopyLocationAsync() => CopyAsync(SelectionOrCurrent(), withNumbers: true, "selected");

    /// <summary>
    /// Includes the context rows shown in the list, not only matched lines.
    /// </summary>
    [RelayCommand]
    private Task CopyMatchesAsync() => CopyAsync(MatchLines.Select(s => s.SegmentIndex).ToList(), withNumbers: true, "listed");

    /// <summary>Ctrl+Up: one more line of context around the selected match only.</summary>
    [RelayCommand]
    private void WidenContext() => AdjustSelectedMatchContext(1);

    [RelayCommand]
    private void NarrowContext() => AdjustSelectedMatchContext(-1);

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        // Unhooked before the search bar is disposed, so no late event reaches this reader.
        SearchBar.CurrentMatchChanged -= OnCurrentMatchChanged;
        SearchBar.MatchesChanged -= OnMatchesChanged;
        SearchBar.Dispose();
        // The reader is null if disposal came before the index was opened.
        _reader?.Dispose();
    }

    partial void OnContextLinesChanged(int value)
    {
        // A new context width drops every per-match widening.
        _contextOverrides.Clear();
        RebuildMatchLines();
    }

    private void PublishLineCount(long count)
    {
        if (_disposed)
        {
            return;
        }
        Lines.PublishCount(count);
        OnPropertyChanged(nameof(SessionStatsText));
    }

    /// <summary>
    /// Builds a row. Its text, match marks and bookmark flag are read fresh each time, which is why
    /// refreshing realized rows updates them.
    /// </summary>
    private ViewerLineSlot BuildSlot(long ordinal, bool isContextRow)
    {
        var segment = _index!.GetSegment(ordinal);
        var readable = _reader!.TryReadLine(ordinal, out var text);
        // Raises the missing-file banner only when the read failed because the file is gone.
        if (!readable && _reader.HasFileVanished)
        {
            CurrentFileMissing = true;
        }
        // Null means the line has no hits.
        var hits = SearchBar.HitsForLine(ordinal);
        return new ViewerLineSlot(
            ordinal,
            segment,
            text,
            readable,
            isMatch: hits is not null,
            isCurrentMatch: SearchBar.CurrentMatchLine == ordinal,
            hits,
            SearchBar.CurrentHit,
            _bookmarks.Contains(ordinal),
            isContextRow);
    }

    private IReadOnlyList<long> SelectionOrCurrent()
        => _selection.Count > 0 ? _selection : _currentOrdinal >= 0 ? [_currentOrdinal] : [];

    private void StepBookmark(long? ordinal)
    {
        if (ordinal is { } target)
        {
            RevealOrdinal(target);
        }
        else
        {
            SetStatus("No bookmarks yet — Ctrl+F2 bookmarks the selected line.", isError: false);
        }
    }

    private void BookmarksChanged()
    {
        BookmarkLines.Clear();
        if (_index is not null)
        {
            // Lists only bookmarks the index already holds.
            foreach (var ordinal in _bookmarks.Ordinals.Where(o => o < _index.Count))
            {
                BookmarkLines.Add(BuildSlot(ordinal, isContextRow: false));
            }
        }
        Lines.RefreshRealizedRows();
        OnPropertyChanged(nameof(HasBookmarks));
        OnPropertyChanged(nameof(BookmarksHeader));
        OnPropertyChanged(nameof(BookmarksSummary));
        OnPropertyChanged(nameof(SessionStatsText));
        NotifySelectionState();
    }

    private void NotifySelectionState()
    {
        OnPropertyChanged(nameof(BookmarkToggleButtonText));
        OnPropertyChanged(nameof(BookmarkToggleTooltipText));
    }

    /// <summary>
    /// Copies the given lines, each followed by \n. With numbers, each line is prefixed with its
    /// file line number; continuation segments repeat their line's number.
    /// </summary>
    private async Task CopyAsync(IReadOnlyList<long> ordinals, bool withNumbers, string what)
    {
        if (ordinals.Count == 0 || _index is null || _reader is null)
        {
            SetStatus(string.Create(CultureInfo.InvariantCulture, $"There are no {what} lines to copy."), isError: false);
            return;
        }
        if (_clipboard is null)
        {
            SetStatus("The clipboard isn't available here.", isError: true);
            return;
        }
        var text = new StringBuilder();
        foreach (var ordinal in ordinals.Where(o => o >= 0 && o < _index.Count))
        {
            _reader.TryReadLine(ordinal, out var line);
            if (withNumbers)
            {
                text.Append(_index.GetSegment(ordinal).LineNumber.ToString(CultureInfo.InvariantCulture)).Append(": ");
            }
            text.Append(line).Append('\n');
        }
        var copied = await _clipboard.SetTextAsync(text.ToString()).ConfigureAwait(true);
        SetStatus(copied
            ? string.Create(CultureInfo.InvariantCulture, $"Copied {ordinals.Count:N0} {what} {(ordinals.Count == 1 ? "line" : "lines")}.")
            : "Couldn't reach the clipboard.", isError: !copied);
    }

    private void OnCurrentMatchChanged(object? sender, ViewerSearchMatchEventArgs e)
    {
        Lines.RefreshRealizedRows();
        // A hit's LineNumber is the segment ordinal, the same address RevealOrdinal takes.
        RevealOrdinal(e.Hit.LineNumber);
    }

    private void OnMatchesChanged(object? sender, EventArgs e)
    {
        _contextOverrides.Clear();
        RebuildMatchLines();
        // A new result set brings the Matches tab forward.
        SelectedDockTab = ReadDockTab.Matches;
        Lines.RefreshRealizedRows();
        OnPropertyChanged(nameof(MatchesHeader));
        OnPropertyChanged(nameof(MatchesSummary));
        OnPropertyChanged(nameof(MatchesNotice));
    }

    /// <summary>Lists every matching line with <see cref="ContextLines"/> lines either side (plus
    /// any per-match widening), each line once, context rows marked.</summary>
    private void RebuildMatchLines()
    {
        MatchLines.Clear();
        if (_index is null)
        {
            return;
        }
        // Each match's window is clipped at both ends of the file. emittedUpTo keeps overlapping
        // windows from repeating lines, on the condition that results arrive in line order. With
        // context 2 and matches at 10 and 12: 8–12, then 13–14.
        var last = _index.Count - 1;
        var emittedUpTo = -1L;
        foreach (var row in SearchBar.Results)
        {
            var match = row.LineNumber;
            // An override can be negative; the total never drops below 0.
            var context = Math.Max(0, ContextLines + _contextOverrides.GetValueOrDefault(match));
            var from = Math.Max(Math.Max(0, match - context), emittedUpTo + 1);
            var to = Math.Min(last, match + context);
            for (var ordinal = from; ordinal <= to; ordinal++)
            {
                // A context row is a line inside a window that is not itself matched.
                MatchLines.Add(BuildSlot(ordinal, isContextRow: !SearchBar.MatchedLines.Contains(ordinal)));
            }
            emittedUpTo = Math.Max(emittedUpTo, to);
        }
    }

    /// <summary>
    /// Widens or narrows the context of the match owning the selected row, then reselects that
    /// match.
    /// </summary>
    private void AdjustSelectedMatchContext(int delta)
    {
        if (SelectedMatchIndex < 0 || SelectedMatchIndex >= MatchLines.Count)
        {
            SetStatus("Select a match in the Matches list first.", isError: false);
            return;
        }
        // The selected row may be a context row: the match it belongs to is the nearest one above.
        var i = SelectedMatchIndex;
        while (i > 0 && MatchLines[i].IsContextRow)
        {
            i--;
        }
        var match = MatchLines[i].SegmentIndex;
        var extra = _contextOverrides.GetValueOrDefault(match) + delta;
        // Refuses to narrow below zero lines. With ContextLines 1, an override of -2 is not
        // stored.
        if (ContextLines + extra < 0)
        {
            return;
        }
        _contextOverrides[match] = extra;
        RebuildMatchLines();
        // Row positions shift after the rebuild, so the match's row is found again.
        for (var row = 0; row < MatchLines.Count; row++)
        {
            if (MatchLines[row].SegmentIndex == match)
            {
                SelectedMatchIndex = row;
                break;
            }
        }
    }

    private void SetStatus(string message, bool isError)
    {
        StatusMessage = message;
        StatusIsError = isError;
    }
}
