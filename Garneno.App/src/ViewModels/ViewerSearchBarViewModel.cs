namespace Garneno.App.ViewModels;

using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Garneno.App.Viewer.Search;

/// <summary>
/// The viewer's in-page find bar — pure state and behaviour, no Avalonia types, so
/// it is unit-testable headless. Normal / Extended / Regular expression modes are
/// mutually exclusive; match case, whole word and wrap are independent toggles.
/// Find runs asynchronously and <see cref="FindAllAsync"/> collects every matching
/// line for the results panel.
/// </summary>
/// <remarks>
/// Emits <see cref="CurrentMatchChanged"/> (find next / previous) and
/// <see cref="MatchesChanged"/> (Find All).
/// </remarks>
public sealed partial class ViewerSearchBarViewModel : ObservableObject, IDisposable
{
    private readonly Func<ISearchEngine> _engineResolver;
    private readonly TimeProvider _clock;
    private readonly SearchDebouncer _validateDebounce = new();
    private CancellationTokenSource? _scanCts;
    private SearchPosition _position;

    // Cursor into the find-history ring while recalling entries (-1 = not recalling).
    private int _historyCursor = -1;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(FindNextCommand))]
    [NotifyCanExecuteChangedFor(nameof(FindPreviousCommand))]
    [NotifyCanExecuteChangedFor(nameof(FindAllCommand))]
    private string _searchText = string.Empty;

    [ObservableProperty]
    private bool _isSearchOpen;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsWholeWordEnabled))]
    private bool _isNormalMode = true;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsWholeWordEnabled))]
    private bool _isExtendedMode;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsWholeWordEnabled))]
    private bool _isRegexMode;

    [ObservableProperty]
    private bool _matchCase;

    [ObservableProperty]
    private bool _wholeWord;

    [ObservableProperty]
    private bool _wrapAround = true;

    [ObservableProperty]
    private string _statusText = string.Empty;

    [ObservableProperty]
    private bool _isStatusError;

    /// <summary>
    /// Why the current pattern won't compile, or empty when it's fine.
    /// Disables the find commands while set.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasValidationError))]
    [NotifyCanExecuteChangedFor(nameof(FindNextCommand))]
    [NotifyCanExecuteChangedFor(nameof(FindPreviousCommand))]
    [NotifyCanExecuteChangedFor(nameof(FindAllCommand))]
    private string _validationError = string.Empty;

    [ObservableProperty]
    private string _currentOfTotalText = string.Empty;

    [ObservableProperty]
    private bool _isScanning;

    /// <summary>
    /// Find All collects into this collection, one row per matching line.
    /// </summary>
    public ObservableCollection<ViewerSearchResultRow> Results { get; } = [];

    [ObservableProperty]
    private bool _isResultsOpen;

    [ObservableProperty]
    private string _resultsHeader = string.Empty;

    /// <summary>Every successful Find operation (Next, Previous, Find All)
    /// records its pattern into this ring.</summary>
    public SearchHistory History { get; } = new();

    public bool HasHistory => this.History.Entries.Count > 0;

    // Per-line lookup of the Find All hits for the viewer; plain collections,
    // not observable state.
    private readonly HashSet<long> _matchedLines = [];

    private readonly Dictionary<long, IReadOnlyList<SearchHit>> _hitsByLine = [];

    public bool IsWholeWordEnabled => !this.IsRegexMode;

    public bool HasValidationError => this.ValidationError.Length > 0;

    public IReadOnlySet<long> MatchedLines => this._matchedLines;

    public IReadOnlyDictionary<long, IReadOnlyList<SearchHit>> HitsByLine => this._hitsByLine;

    public long TotalHits { get; private set; }

    public bool IsStoppedAtCap { get; private set; }

    public long? CurrentMatchLine { get; private set; }

    public SearchHit? CurrentHit { get; private set; }

    // Delay before the background pattern validation runs.
    internal TimeSpan ValidateDebounceInterval { get; set; } = TimeSpan.FromMilliseconds(150);

    // Lets callers await the pending background validation.
    internal Task ValidateInFlight => this._validateDebounce.InFlight;

    // The task of the most recently started find, so it can be awaited.
    internal Task FindInFlight { get; private set; } = Task.CompletedTask;

    /// <summary>Creates a find session bound to the viewer's engine resolver.</summary>
    /// <param name="engineResolver">Resolves the document's search engine at command time (null until the controller is built).</param>
    /// <param name="clock">Debounce timer tick source.</param>
    public ViewerSearchBarViewModel(Func<ISearchEngine> engineResolver, TimeProvider? clock = null)
    {
        ArgumentNullException.ThrowIfNull(engineResolver);
        this._engineResolver = engineResolver;
        this._clock = clock ?? TimeProvider.System;
        // HasHistory is computed, so it is raised by hand whenever the ring changes.
        this.History.Entries.CollectionChanged += (_, _) => this.OnPropertyChanged(nameof(this.HasHistory));
    }

    public event EventHandler<ViewerSearchMatchEventArgs>? CurrentMatchChanged;

    public event EventHandler? MatchesChanged;

    /// <summary>
    /// The hits on a line: Find All's hits, else the current hit if it lies on
    /// that line, else null.
    /// </summary>
    public IReadOnlyList<SearchHit>? HitsForLine(long lineNumber)
    {
        if (this._hitsByLine.TryGetValue(lineNumber, out var hits))
        {
            return hits;
        }
        // Without Find All results, the single current hit is still highlighted on its own line.
        if (this.CurrentHit is { } current && current.LineNumber == lineNumber)
        {
            return [current];
        }
        return null;
    }

    public bool RecallHistory(int offset)
    {
        // Step returns a negative value past either end of the ring, which ends recall and resets
        // the cursor.
        var next = this.History.Step(this._historyCursor, offset);
        if (next < 0)
        {
            this._historyCursor = -1;
            return false;
        }
        this._historyCursor = next;
        // Setting the text triggers revalidation through OnSearchTextChanged.
        this.SearchText = this.History.Entries[next];
        return true;
    }

    [RelayCommand]
    public void OpenSearch() => this.IsSearchOpen = true;

    [RelayCommand]
    public void CloseSearch()
    {
        // Stops any running find so its result doesn't land after the bar has closed.
        this._scanCts?.Cancel();
        this.IsSearchOpen = false;
        this.IsResultsOpen = false;
        this.StatusText = string.Empty;
        this.IsStatusError = false;
    }

    [RelayCommand(CanExecute = nameof(CanFind))]
    public Task FindNextAsync() => this.RunFindAsync(SearchDirection.Forward);

    [RelayCommand(CanExecute = nameof(CanFind))]
    public Task FindPreviousAsync() => this.RunFindAsync(SearchDirection.Backward);

    [RelayCommand(CanExecute = nameof(CanFind))]
    public Task FindAllAsync()
    {
        var task = this.RunFindAllAsync();
        this.FindInFlight = task;
        return task;
    }

    private bool CanFind() => this.SearchText.Length > 0 && !this.HasValidationError;

    private Task RunFindAsync(SearchDirection direction)
    {
        var task = this.RunFindCoreAsync(direction);
        this.FindInFlight = task;
        return task;
    }

    private async Task RunFindCoreAsync(SearchDirection direction)
    {
        // Resolved at command time, not at construction: a find session is built as
        // the viewer pane starts loading, with no engine yet.
        var engine = this._engineResolver();
        // The resolver returns null until the viewer has built its engine. This is reported as a
        // neutral status, not an error, and no scan is started.
        if (engine is null)
        {
            this.StatusText = "Still opening the file — try again in a moment.";
            this.IsStatusError = false;
            return;
        }

        // Find next/previous share the Find All source, so starting either one cancels a running
        // Find All, and the reverse holds too.
        var ct = this.SupersedeScan();
        var query = this.BuildQuery();

        FindResult result;
        try
        {
            result = await engine
                .FindNextAsync(query, this._position, direction, ct)
                .ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        // The engine may return normally even after its token was cancelled, so a superseded
        // result is dropped here rather than overwriting the newer search's state.
        if (ct.IsCancellationRequested)
        {
            return; // a later search already superseded this one
        }

        if (result.Error is { } error)
        {
            this.StatusText = error.Message;
            this.IsStatusError = true;
            return;
        }
        if (!result.Found)
        {
            this.StatusText = $"Can't find the text \"{this.SearchText}\"";
            this.IsStatusError = true;
            return;
        }

        var hit = result.Hit!.Value;
        this.History.Record(this.SearchText);
        // A successful find ends any history recall, so the next recall starts afresh.
        this._historyCursor = -1;
        if (!result.Wrapped)
        {
            this.StatusText = string.Empty;
        }
        else if (direction == SearchDirection.Forward)
        {
            this.StatusText =
                "Found the 1st occurrence from the top; the end of the document has been reached.";
        }
        else
        {
            this.StatusText =
                "Found the last occurrence from the bottom; the start of the document has been reached.";
        }
        this.IsStatusError = false;
        // Forward search resumes past the hit; Math.Max keeps a zero-length hit (e.g. an empty
        // regex match) from being found again at the same spot. A hit at column 10 with length 0
        // resumes at column 11, and one of length 4 resumes at column 14.
        this._position = direction == SearchDirection.Forward
            ? new SearchPosition(hit.LineNumber, hit.StartColumn + Math.Max(hit.Length, 1))
            : new SearchPosition(hit.LineNumber, hit.StartColumn);
        this.SetCurrentMatch(hit);
        this.UpdateCurrentOfTotal(hit);
    }

    private async Task RunFindAllAsync()
    {
        // See RunFindCoreAsync: the engine exists once the viewer's open has produced one.
        var engine = this._engineResolver();
        if (engine is null)
        {
            this.StatusText = "Still opening the file — try again in a moment.";
            this.IsStatusError = false;
            return;
        }

        var ct = this.SupersedeScan();
        var query = this.BuildQuery();

        // IsScanning is set only after SupersedeScan, so the cancelled scan's finally block, which
        // runs later, can clear the flag while this scan is still running.
        this.IsScanning = true;
        var progress = new Progress<SearchScanProgress>(p =>
            this.StatusText = string.Create(
                System.Globalization.CultureInfo.InvariantCulture,
                $"Searching… {p.LinesScanned:N0} of {p.TotalLines:N0} lines ({p.HitsSoFar:N0} hits)"));

        FindAllResult result;
        try
        {
            result = await engine.FindAllAsync(query, progress, ct).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        finally
        {
            // Runs on success, failure and cancellation alike, so the scanning flag never stays
            // set.
            this.IsScanning = false;
        }

        // Same guard as in RunFindCoreAsync. Results, line lookups and status stay as the newer
        // scan leaves them.
        if (ct.IsCancellationRequested)
        {
            return;
        }

        // The old Find All state is cleared only once a new result has arrived, so a cancelled or
        // superseded scan leaves the previous results in place.
        this.Results.Clear();
        this._matchedLines.Clear();
        this._hitsByLine.Clear();
        foreach (var line in result.Lines)
        {
            this.Results.Add(new ViewerSearchResultRow(line));
            this._matchedLines.Add(line.LineNumber);
            this._hitsByLine[line.LineNumber] = line.Hits;
        }

        this.History.Record(this.SearchText);
        this._historyCursor = -1;

        this.TotalHits = result.TotalHits;
        this.IsStoppedAtCap = result.Stopped;
        if (result.Error is { } error)
        {
            this.StatusText = error.Message;
            this.IsStatusError = true;
        }
        else
        {
            this.StatusText = string.Empty;
            this.IsStatusError = false;
        }
        this.ResultsHeader = result.Stopped
            ? string.Create(
                System.Globalization.CultureInfo.InvariantCulture,
                $"Stopped after {result.TotalHits:N0} hits at line {result.StoppedAtLine + 1:N0} — narrow the search.")
            : string.Create(
                System.Globalization.CultureInfo.InvariantCulture,
                $"{result.TotalHits:N0} hits on {result.Lines.Count:N0} lines");
        // The panel also opens with no rows when the scan stopped at the cap or reported an error,
        // so the header or error is still shown.
        this.IsResultsOpen = result.Lines.Count > 0 || result.Stopped || result.Error is not null;
        this.CurrentOfTotalText = string.Empty;

        this.MatchesChanged?.Invoke(this, EventArgs.Empty);
    }

    internal SearchQuery BuildQuery()
    {
        // Regex takes precedence over Extended, and Normal is the fallback, so an inconsistent
        // mid-toggle state still yields one mode.
        var mode = this.IsRegexMode
            ? SearchMode.Regex
            : this.IsExtendedMode
                ? SearchMode.Extended
                : SearchMode.Normal;
        return new SearchQuery(
            this.SearchText, mode, this.MatchCase, mode != SearchMode.Regex && this.WholeWord, this.WrapAround);
    }

    /// <summary>Supersedes the previous scan and returns this one's token.</summary>
    private CancellationToken SupersedeScan()
    {
        // The previous scan is cancelled before its source is disposed, so its awaiting find sees
        // the cancellation; each find or Find All owns the only live source.
        this._scanCts?.Cancel();
        this._scanCts?.Dispose();
        this._scanCts = new CancellationTokenSource();
        return this._scanCts.Token;
    }

    public void Dispose()
    {
        this._scanCts?.Cancel();
        this._scanCts?.Dispose();
        this._scanCts = null;
    }

    private void SetCurrentMatch(SearchHit hit)
    {
        this.CurrentMatchLine = hit.LineNumber;
        this.CurrentHit = hit;
        this.CurrentMatchChanged?.Invoke(this, new ViewerSearchMatchEventArgs(hit));
    }

    private void UpdateCurrentOfTotal(SearchHit hit)
    {
        // With no Find All results there is no line list to count against, so the counter is
        // blanked.
        if (this._matchedLines.Count == 0)
        {
            this.CurrentOfTotalText = string.Empty;
            return;
        }
        // The index is one-based, and 0 means the hit's line is not among the results, which
        // blanks the text.
        var index = 0;
        var i = 1;
        foreach (var row in this.Results)
        {
            if (row.LineNumber == hit.LineNumber)
            {
                index = i;
                break;
            }
            i++;
        }
        this.CurrentOfTotalText = index > 0
            ? string.Create(
                System.Globalization.CultureInfo.InvariantCulture,
                $"{index} of {this.Results.Count} lines")
            : string.Empty;
    }

    // Background pattern validation on each edit: debounced, and not run at all
    // for empty input (the error is cleared instead).
    private void RevalidateSoon()
    {
        // Empty text is never validated. A pending check is cancelled so a stale error can't
        // appear after the field is cleared.
        if (this.SearchText.Length == 0)
        {
            this._validateDebounce.CancelPending();
            this.ValidationError = string.Empty;
            return;
        }
        this._validateDebounce.Schedule(
            this.ValidateDebounceInterval,
            this._clock,
            () => this.ValidationError = this._engineResolver()?.Validate(this.BuildQuery())?.Message ?? string.Empty);
    }

    partial void OnSearchTextChanged(string value) => this.RevalidateSoon();

    partial void OnIsNormalModeChanged(bool value)
    {
        // Only turning a mode on clears the others. Turning one off leaves the rest alone, so all
        // three can be false, and BuildQuery then falls back to Normal.
        if (value)
        {
            this.IsExtendedMode = false;
            this.IsRegexMode = false;
        }
        // The mode changes how the pattern compiles, so it is revalidated even when the mode is
        // switched off.
        this.RevalidateSoon();
    }

    partial void OnIsExtendedModeChanged(bool value)
    {
        if (value)
        {
            this.IsNormalMode = false;
            this.IsRegexMode = false;
        }
        this.RevalidateSoon();
    }

    partial void OnIsRegexModeChanged(bool value)
    {
        if (value)
        {
            this.IsNormalMode = false;
            this.IsExtendedMode = false;
        }
        this.RevalidateSoon();
    }
}
