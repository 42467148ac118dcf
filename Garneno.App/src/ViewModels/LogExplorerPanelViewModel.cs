using System.Collections.ObjectModel;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Input;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Garneno.App.Services;
using Garneno.Core.Models;
using Garneno.Workflows;

namespace Garneno.App.ViewModels;

/// <summary>
/// The log explorer: every parsed line of the session as rows, shown raw (file order), filtered
/// (lines matching the filter text or regex), tabular, or interleaved (all sources merged by
/// time); filters by source and by workflow preset, jumps to a UTC time, exports the shown rows
/// as CSV, and hands a row to "Tell me more about this event" (<see cref="ExplainRequested"/>) or to
/// "Investigate in chat" (<see cref="InvestigateHandler"/>).
/// Rows are built off the UI thread by the session-load coordinator
/// (<see cref="SnapshotRowComputeInputs"/>, <see cref="ComputeRows"/>) and bound here.
/// </summary>
public sealed partial class LogExplorerPanelViewModel : ObservableObject
{
    /// <summary>Rows on each side of the target that an explain request carries.</summary>
    public const int ExplainContextRows = 5;

    private readonly IFileDialogService _fileDialogService;
    private LogLineRow[] _allRows = [];

    public LogExplorerPanelViewModel(IFileDialogService fileDialogService)
    {
        _fileDialogService = fileDialogService;
        ExplainCommand = new RelayCommand<LogLineRow>(RequestExplain);
        InvestigateCommand = new RelayCommand<LogLineRow>(RequestInvestigate);
    }

    /// <summary>What the off-thread row build needs from the panel.</summary>
    public sealed record ExplorerRowComputeInputs(ICommand ExplainCommand, ICommand InvestigateCommand);

    /// <summary>The rows the current mode and filters show.</summary>
    public ObservableCollection<LogLineRow> Rows { get; } = [];

    public ObservableCollection<FilterPreset> FilterPresets { get; } = [];

    public ObservableCollection<LogSource> Sources { get; } = [];

    public ICommand ExplainCommand { get; }

    public ICommand InvestigateCommand { get; }

    /// <summary>Hands a row, with the rows around it, to the chat ("Investigate in chat").</summary>
    public Action<EventExplainContext>? InvestigateHandler { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsRawMode), nameof(IsFilteredMode), nameof(IsTabularMode), nameof(IsInterleavedMode))]
    private LogViewMode _viewMode = LogViewMode.Tabular;

    public bool IsRawMode => ViewMode == LogViewMode.Raw;
    public bool IsFilteredMode => ViewMode == LogViewMode.Filtered;
    public bool IsTabularMode => ViewMode == LogViewMode.Tabular;
    public bool IsInterleavedMode => ViewMode == LogViewMode.Interleaved;

    [ObservableProperty]
    private string _filterText = string.Empty;

    [ObservableProperty]
    private bool _isRegex;

    [ObservableProperty]
    private string _filterError = string.Empty;

    /// <summary>Only this source's rows, or all when null.</summary>
    [ObservableProperty]
    private Guid? _sourceFilter;

    [ObservableProperty]
    private FilterPreset? _selectedPreset;

    /// <summary>A UTC time ("yyyy-MM-dd HH:mm:ss") to jump to.</summary>
    [ObservableProperty]
    private string _jumpToTimeText = string.Empty;

    [ObservableProperty]
    private string _statusText = string.Empty;

    public event EventHandler<ExplainRequestedEventArgs>? ExplainRequested;

    public event EventHandler<ScrollToRowRequestedEventArgs>? ScrollToRowRequested;

    public ExplorerRowComputeInputs SnapshotRowComputeInputs() => new(ExplainCommand, InvestigateCommand);

    /// <summary>Builds one row per line, in the lines' order, named after its source.</summary>
    public static LogLineRow[] ComputeRows(
        ExplorerRowComputeInputs inputs, IReadOnlyList<LogLine> lines, IReadOnlyList<LogSource> sources)
    {
        ArgumentNullException.ThrowIfNull(inputs);
        ArgumentNullException.ThrowIfNull(lines);
        ArgumentNullException.ThrowIfNull(sources);
        var index = new Dictionary<Guid, (string Name, int Accent)>();
        for (var i = 0; i < sources.Count; i++) index[sources[i].Id] = (sources[i].DisplayName, i);
        var rows = new LogLineRow[lines.Count];
        for (var i = 0; i < lines.Count; i++)
        {
            var line = lines[i];
            var (name, accent) = index.GetValueOrDefault(line.Ref.SourceId, (string.Empty, 0));
            rows[i] = new LogLineRow(line, name)
            {
                SourceAccentIndex = accent, ExplainCommand = inputs.ExplainCommand, InvestigateCommand = inputs.InvestigateCommand,
            };
        }

        return rows;
    }

    public void BindComputedRows(LogLineRow[] rows, IReadOnlyList<LogSource> sources)
    {
        ArgumentNullException.ThrowIfNull(rows);
        ArgumentNullException.ThrowIfNull(sources);
        _allRows = rows;
        Sources.Clear();
        foreach (var source in sources) Sources.Add(source);
        Refresh();
    }

    public void SetFilterPresets(IReadOnlyList<FilterPreset> presets)
    {
        ArgumentNullException.ThrowIfNull(presets);
        FilterPresets.Clear();
        foreach (var preset in presets) FilterPresets.Add(preset);
    }

    /// <summary>Shows only <paramref name="sourceId"/>'s rows (null: every source).</summary>
    public void FilterBySource(Guid? sourceId) => SourceFilter = sourceId;

    partial void OnViewModeChanged(LogViewMode value) => Refresh();

    partial void OnSourceFilterChanged(Guid? value) => Refresh();

    partial void OnSelectedPresetChanged(FilterPreset? value)
    {
        if (value is null) return;
        FilterText = value.Pattern;
        IsRegex = true;
        ViewMode = LogViewMode.Filtered;
        Refresh();
    }

    [RelayCommand]
    private void SetViewMode(LogViewMode mode) => ViewMode = mode;

    [RelayCommand]
    private void ApplyFilter()
    {
        if (ViewMode != LogViewMode.Filtered) ViewMode = LogViewMode.Filtered;
        else Refresh();
    }

    [RelayCommand]
    private void ResetFilters()
    {
        FilterText = string.Empty;
        IsRegex = false;
        SelectedPreset = null;
        SourceFilter = null;
        Refresh();
    }

    [RelayCommand]
    private void JumpToTime()
    {
        if (!DateTimeOffset.TryParse(JumpToTimeText, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var target))
        {
            StatusText = "Enter a UTC time such as 2024-05-01 13:05:00.";
            return;
        }

        // The first shown row at or after the time; past the last row, the last row.
        var row = Rows.FirstOrDefault(r => r.Source.TimestampUtc >= target) ?? Rows.LastOrDefault();
        if (row is null) return;
        StatusText = string.Empty;
        ScrollToRowRequested?.Invoke(this, new ScrollToRowRequestedEventArgs(row));
    }

    [RelayCommand]
    private async Task ExportCsvAsync(CancellationToken ct)
    {
        if (Rows.Count == 0) return;
        var path = await _fileDialogService.SaveFileAsync(
            "Export Rows as CSV", "garneno-rows.csv",
            [new FilePickerFileType("CSV file") { Patterns = ["*.csv"] }], ct).ConfigureAwait(true);
        if (path is null) return;
        var sb = new StringBuilder("Source,Line,Timestamp,Level,Text").AppendLine();
        foreach (var row in Rows)
        {
            sb.AppendJoin(',', Csv(row.SourceName), row.LineNumber.ToString(CultureInfo.InvariantCulture),
                Csv(row.TimestampDisplay), Csv(row.LevelDisplay), Csv(row.Text)).AppendLine();
        }

        await File.WriteAllTextAsync(path, sb.ToString(), Encoding.UTF8, ct).ConfigureAwait(true);
        StatusText = string.Create(CultureInfo.InvariantCulture, $"Exported {Rows.Count} rows to '{path}'.");
    }

    private static string Csv(string value) =>
        value.IndexOfAny([',', '"', '\n', '\r']) < 0 ? value : "\"" + value.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";

    private void RequestExplain(LogLineRow? row)
    {
        if (CaptureContext(row) is { } context) ExplainRequested?.Invoke(this, new ExplainRequestedEventArgs(context));
    }

    private void RequestInvestigate(LogLineRow? row)
    {
        if (CaptureContext(row) is { } context) InvestigateHandler?.Invoke(context);
    }

    /// <summary>The row with up to <see cref="ExplainContextRows"/> shown rows on each side.</summary>
    private EventExplainContext? CaptureContext(LogLineRow? row)
    {
        if (row is null) return null;
        var index = Rows.IndexOf(row);
        if (index < 0) return null;
        var preceding = Rows.Skip(Math.Max(0, index - ExplainContextRows)).Take(Math.Min(index, ExplainContextRows)).ToList();
        var following = Rows.Skip(index + 1).Take(ExplainContextRows).ToList();
        return new EventExplainContext(row, preceding, following);
    }

    private void Refresh()
    {
        IEnumerable<LogLineRow> rows = _allRows;
        if (SourceFilter is { } sourceId) rows = rows.Where(r => r.Source.Ref.SourceId == sourceId);
        if (ViewMode == LogViewMode.Filtered && FilterText.Length > 0)
        {
            var match = BuildMatcher();
            if (match is null) return;
            rows = rows.Where(r => match(r.Text));
        }

        if (ViewMode == LogViewMode.Interleaved)
        {
            // Lines without a timestamp sort first; equal times keep their file order.
            rows = rows.OrderBy(r => r.Source.TimestampUtc ?? DateTimeOffset.MinValue);
        }

        Rows.Clear();
        foreach (var row in rows) Rows.Add(row);
        StatusText = string.Create(CultureInfo.InvariantCulture, $"{Rows.Count:N0} of {_allRows.Length:N0} lines");
    }

    private Func<string, bool>? BuildMatcher()
    {
        FilterError = string.Empty;
        if (!IsRegex) return text => text.Contains(FilterText, StringComparison.OrdinalIgnoreCase);
        try
        {
            var regex = new Regex(FilterText, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1));
            return regex.IsMatch;
        }
        catch (ArgumentException ex)
        {
            FilterError = ex.Message;
            return null;
        }
    }
}
