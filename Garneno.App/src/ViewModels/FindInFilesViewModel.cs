using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Garneno.App.Viewer.Search;

namespace Garneno.App.ViewModels;

/// <summary>
/// The Find-in-Files tab of the reader's dock: one search over every file of the Read panel,
/// listed as a file header per file with its matching lines under it. Choosing a hit asks the
/// panel to read that file at that line (<see cref="ReadFileRequested"/>); choosing a header
/// folds its group.
/// </summary>
public sealed partial class FindInFilesViewModel : ObservableObject, IDisposable
{
    private readonly MultiFileSearchCoordinator _coordinator;
    private readonly List<FileHitGroup> _groups = [];
    private readonly HashSet<int> _collapsed = [];
    // One entry per visible row: the group and, for a hit row, the index of its line (-1 for the
    // header, -2 for the group's note row).
    private readonly List<(int Group, int Line)> _rowMap = [];
    private CancellationTokenSource? _cts;
    private string _queryText = string.Empty;

    public FindInFilesViewModel(MultiFileSearchCoordinator coordinator)
    {
        ArgumentNullException.ThrowIfNull(coordinator);
        _coordinator = coordinator;
        Rows = new FlatHitRowCollection(RealizeRow);
    }

    /// <summary>The reader is asked to show a hit's file at the hit's line.</summary>
    public event EventHandler<ReadFileLineRequestedEventArgs>? ReadFileRequested;

    public FlatHitRowCollection Rows { get; }

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(StopCommand))]
    private bool _isRunning;

    [ObservableProperty]
    private string _summary = "Ctrl+Shift+F searches every loaded file for the text in the search bar.";

    [ObservableProperty]
    private string _notice = string.Empty;

    [ObservableProperty]
    private int _selectedIndex = -1;

    public long TotalHits => _groups.Sum(g => g.TotalHits);

    public string Header => _groups.Count == 0
        ? "Find in Files"
        : string.Create(CultureInfo.InvariantCulture, $"Find in Files ({TotalHits:N0})");

    /// <summary>Searches <paramref name="targets"/> for <paramref name="query"/>, replacing the
    /// previous results; a search still running is stopped first.</summary>
    public async Task RunAsync(SearchQuery query, IReadOnlyList<FileSearchTarget> targets)
    {
        ArgumentNullException.ThrowIfNull(query);
        ArgumentNullException.ThrowIfNull(targets);
        _cts?.Cancel();
        _cts?.Dispose();
        var cts = _cts = new CancellationTokenSource();
        _queryText = query.Text;
        _groups.Clear();
        _collapsed.Clear();
        Notice = string.Empty;
        IsRunning = true;
        Summary = string.Create(CultureInfo.InvariantCulture, $"Searching {targets.Count:N0} files for \"{query.Text}\"…");
        Publish();
        var stopped = false;
        try
        {
            await _coordinator.SearchAsync(query, targets, group =>
            {
                // A superseded search must not add its groups to the newer one's results.
                if (!cts.IsCancellationRequested)
                {
                    _groups.Add(group);
                    Publish();
                }
            }, cts.Token);
        }
        catch (OperationCanceledException)
        {
            stopped = true;
        }

        if (!ReferenceEquals(cts, _cts))
        {
            return;
        }
        IsRunning = false;
        Summary = BuildSummary(targets.Count, stopped);
        var notSearched = _groups.Where(g => !g.WasSearched).ToList();
        Notice = notSearched.Count == 0
            ? string.Empty
            : string.Join(" ", notSearched.Select(g => string.Create(CultureInfo.InvariantCulture,
                $"{g.Target.DisplayName}: {(g.NotSearchedReason ?? g.Error?.Message)}")));
    }

    [RelayCommand(CanExecute = nameof(IsRunning))]
    private void Stop() => _cts?.Cancel();

    [RelayCommand]
    private void Clear()
    {
        _cts?.Cancel();
        _groups.Clear();
        _collapsed.Clear();
        Notice = string.Empty;
        Summary = "Results cleared.";
        Publish();
    }

    /// <summary>F4: the next hit row after the selection, read in its file.</summary>
    [RelayCommand]
    private void NextHit() => StepHit(1);

    [RelayCommand]
    private void PreviousHit() => StepHit(-1);

    /// <summary>Acts on row <paramref name="rowIndex"/>: a header folds or unfolds its file, a
    /// hit opens its file at its line.</summary>
    public void Activate(int rowIndex)
    {
        if (rowIndex < 0 || rowIndex >= _rowMap.Count)
        {
            return;
        }
        var (group, line) = _rowMap[rowIndex];
        if (line == -1)
        {
            if (!_collapsed.Remove(group))
            {
                _collapsed.Add(group);
            }
            Publish();
            return;
        }
        if (line >= 0)
        {
            var target = _groups[group].Target;
            ReadFileRequested?.Invoke(this, new ReadFileLineRequestedEventArgs(
                target.AbsolutePath, target.DisplayName, _groups[group].Lines[line].LineNumber));
        }
    }

    public void Dispose()
    {
        _cts?.Cancel();
        _cts?.Dispose();
        _cts = null;
    }

    private void StepHit(int direction)
    {
        for (var i = SelectedIndex + direction; i >= 0 && i < _rowMap.Count; i += direction)
        {
            if (_rowMap[i].Line >= 0)
            {
                SelectedIndex = i;
                Activate(i);
                return;
            }
        }
    }

    private string BuildSummary(int targetCount, bool stopped)
    {
        var withHits = _groups.Count(g => g.TotalHits > 0);
        var text = string.Create(CultureInfo.InvariantCulture,
            $"Found {TotalHits:N0} {(TotalHits == 1 ? "match" : "matches")} for \"{_queryText}\" in {withHits:N0} of {targetCount:N0} files.");
        return stopped
            ? string.Create(CultureInfo.InvariantCulture, $"Stopped after {_groups.Count:N0} of {targetCount:N0} files. ") + text
            : text;
    }

    private void Publish()
    {
        _rowMap.Clear();
        for (var g = 0; g < _groups.Count; g++)
        {
            _rowMap.Add((g, -1));
            if (_collapsed.Contains(g))
            {
                continue;
            }
            for (var l = 0; l < _groups[g].Lines.Count; l++)
            {
                _rowMap.Add((g, l));
            }
            if (!_groups[g].WasSearched)
            {
                _rowMap.Add((g, -2));
            }
        }
        Rows.Reset(_rowMap.Count);
        OnPropertyChanged(nameof(Header));
        OnPropertyChanged(nameof(TotalHits));
    }

    private FlatHitRow RealizeRow(int rowIndex)
    {
        var (g, line) = _rowMap[rowIndex];
        var group = _groups[g];
        return line switch
        {
            -1 => FlatHitRow.Header(rowIndex, g, string.Create(CultureInfo.InvariantCulture,
                $"{group.Target.DisplayName} — {group.TotalHits:N0} {(group.TotalHits == 1 ? "match" : "matches")}"), !_collapsed.Contains(g)),
            -2 => FlatHitRow.Note(rowIndex, g, group.NotSearchedReason ?? group.Error?.Message ?? string.Empty,
                group.NotSearchedReason is null ? FlatHitRowKind.Failure : FlatHitRowKind.NotSearched),
            _ => FlatHitRow.Hit(rowIndex, g, group.Target.AbsolutePath, group.Lines[line]),
        };
    }
}
