using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LiveChartsCore;
using LiveChartsCore.Defaults;
using LiveChartsCore.Kernel.Sketches;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting;
using Garneno.Analytics;
using Garneno.Core.Models;
using Garneno.Core.Time;
using ModelEntity = Garneno.Core.Models.Entity;

namespace Garneno.App.ViewModels;

/// <summary>
/// Bindable state for the Analytics panel (UI.md §3.6). Sits over
/// <see cref="IAnalyticsService"/> and pre-loads cards + histogram whenever
/// the open session's line set changes. The polish set rewires the
/// stacked-severity histogram, per-severity ranking breakdown, source/entity
/// rankings with view-as-search affordances, the source × template pivot
/// heatmap, and the raw SQL runner. Ad-hoc filtering moved to the centered
/// top bar (see <see cref="MainWindowViewModel.AdHocQuery"/>).
/// </summary>
public sealed partial class AnalyticsPanelViewModel : ObservableObject
{
    /// <summary>
    /// Cap on the matrix's row (template) count.
    /// Catalogs can carry thousands of distinct shapes and the pivot is global
    /// (no per-source filter), so the rendered grid must stay bounded even if
    /// the per-session view is small.
    /// </summary>
    private const int MatrixRowCap = 12;

    /// <summary>
    /// Cap on the matrix's column (source) count. 8 sources × 12 template rows is the floor for
    /// "useful pivot" at the standard panel width; the full grid is available
    /// through the SQL panel via:
    /// <code>
    /// SELECT s.DisplayName, t.Id, COUNT(*) AS count
    /// FROM lines l
    /// JOIN sources s ON s.Id = l.SourceId
    /// JOIN templates t ON t.Id = l.TemplateId
    /// GROUP BY 1, 2
    /// ORDER BY 3 DESC
    /// </code>
    /// </summary>
    private const int MatrixColCap = 8;

    private readonly IAnalyticsService _analyticsService;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsEmpty))]
    [NotifyPropertyChangedFor(nameof(HasSession))]
    [NotifyPropertyChangedFor(nameof(SessionScopeLabel))]
    private int _sessionLineCount;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SessionScopeLabel))]
    private int _sessionSourceCount;

    [ObservableProperty]
    private LiveChartsCore.ISeries[] _histogramSeries = System.Array.Empty<LiveChartsCore.ISeries>();

    [ObservableProperty]
    private LiveChartsCore.Kernel.Sketches.ICartesianAxis[] _histogramXAxes =
        System.Array.Empty<LiveChartsCore.Kernel.Sketches.ICartesianAxis>();

    [ObservableProperty]
    private string _histogramBucketLabel = string.Empty;

    [ObservableProperty]
    private IReadOnlyList<SeverityRow> _severityRows = System.Array.Empty<SeverityRow>();

    [ObservableProperty]
    private IReadOnlyList<Ranking> _topSources = System.Array.Empty<Ranking>();

    /// <summary>
    /// Kinds selectable from the entity panel chip strip. Order mirrors what a
    /// log analyst typically asks "who was in this session by address?" — host
    /// first (DNS / fully-qualified names), then IPv4 (the spicy network facet:
    /// scanner detection, geo lookups downstream), then IPv6 (rare enough to
    /// sit at the end), then Email (low-volume but first-class in the panel).
    /// </summary>
    public IReadOnlyList<string> EntityKindChoices { get; } = new[]
    {
        "FQDN",
        "IPv4",
        "IPv6",
        "Email",
    };

    /// <summary>
    /// Currently-selected kind. Switching this re-runs <see cref="ReloadEntitiesAsync"/>
    /// and updates <see cref="TopEntitiesLabel"/>.
    /// </summary>
    [ObservableProperty]
    private string _selectedEntityKind = "FQDN";

    [ObservableProperty]
    private IReadOnlyList<Ranking> _topEntities = System.Array.Empty<Ranking>();

    [ObservableProperty]
    private string _topEntitiesLabel = "Top FQDNs";

    [ObservableProperty]
    private IReadOnlyList<Ranking> _topTemplates = System.Array.Empty<Ranking>();

    /// <summary>
    /// Source × template pivot column keys (display names, capped at
    /// <see cref="MatrixColCap"/>). Empty when no session is open or no source
    /// has any matched lines.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasMatrix))]
    private IReadOnlyList<string> _matrixColumnKeys = System.Array.Empty<string>();

    /// <summary>
    /// Source × template pivot rows (one per template, capped at
    /// <see cref="MatrixRowCap"/>). The <see cref="MatrixRow.Cells"/> list is
    /// aligned index-for-index with <see cref="MatrixColumnKeys"/>; missing
    /// cells (zero counts) come through as <c>0</c>.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasMatrix))]
    private IReadOnlyList<MatrixRow> _matrixRows = System.Array.Empty<MatrixRow>();

    /// <summary>
    /// Caption above the matrix grid stating how much of the pivot is on screen
    /// vs the full set behind the SQL panel escape hatch. Empty when no session
    /// is open.
    /// </summary>
    [ObservableProperty]
    private string _matrixSummary = string.Empty;

    [ObservableProperty]
    private string _sqlQuery = "SELECT severity, COUNT(*) AS count\nFROM lines\nGROUP BY severity\nORDER BY count DESC";

    [ObservableProperty]
    private string _sqlStatus = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSqlError))]
    private string _sqlError = string.Empty;

    [ObservableProperty]
    private IReadOnlyList<string> _sqlColumns = System.Array.Empty<string>();

    [ObservableProperty]
    private IReadOnlyList<IReadOnlyList<string>> _sqlRows = System.Array.Empty<IReadOnlyList<string>>();

    [ObservableProperty]
    private bool _sqlIsRunning;

    public AnalyticsPanelViewModel(IAnalyticsService analyticsService)
    {
        // A null service is rejected here so no later call has to check for it.
        System.ArgumentNullException.ThrowIfNull(analyticsService);
        _analyticsService = analyticsService;
    }

    /// <summary>True when the matrix has rendered at least one row.</summary>
    public bool HasMatrix => MatrixRows.Count > 0 && MatrixColumnKeys.Count > 0;

    /// <summary>True when an SQL error is current.</summary>
    public bool HasSqlError => !string.IsNullOrEmpty(SqlError);

    [RelayCommand]
    private async System.Threading.Tasks.Task RunSqlAsync(System.Threading.CancellationToken ct)
    {
        SqlIsRunning = true;
        // The previous error is cleared up front, so HasSqlError drops as soon as a new run
        // starts.
        SqlError = string.Empty;
        SqlStatus = "Running…";

        try
        {
            // ConfigureAwait(true) resumes on the captured context, so the bound properties below
            // are set there. The same holds for every await in this class.
            var result = await _analyticsService.RawSqlAsync(SqlQuery, ct).ConfigureAwait(true);
            SqlColumns = result.Columns;
            // Each cell becomes its ToString text, and null cells become empty strings, so the
            // grid binding only ever sees strings.
            SqlRows = System.Linq.Enumerable.ToList(
                System.Linq.Enumerable.Select(
                    result.Rows,
                    row => (IReadOnlyList<string>)System.Linq.Enumerable.ToList(
                        System.Linq.Enumerable.Select(row, c => c?.ToString() ?? string.Empty))));
            // For example, this gives "1 row in 12 ms" or "1000 rows in 40 ms (truncated at
            // 1,000)". The row word drops its "s" only for exactly one row.
            SqlStatus = string.Format(
                CultureInfo.InvariantCulture,
                "{0} row{1} in {2} ms{3}",
                result.Rows.Count,
                result.Rows.Count == 1 ? string.Empty : "s",
                result.ElapsedMs,
                result.Truncated ? " (truncated at 1,000)" : string.Empty);
        }
        catch (System.OperationCanceledException)
        {
            // On cancellation the previous results are cleared, so the grid never shows rows from
            // an earlier query under a "Cancelled" status.
            SqlStatus = "Cancelled";
            SqlColumns = System.Array.Empty<string>();
            SqlRows = System.Array.Empty<IReadOnlyList<string>>();
        }
        catch (System.Exception ex) when (ex is System.InvalidOperationException or System.ArgumentException or DbException)
        {
            // Only InvalidOperationException, ArgumentException and DbException land here. Any
            // other exception propagates after the finally block has reset the running flag.
            SqlError = ex.Message;
            SqlStatus = "Failed";
            SqlColumns = System.Array.Empty<string>();
            SqlRows = System.Array.Empty<IReadOnlyList<string>>();
        }
        finally
        {
            // SqlIsRunning is reset on success, cancellation and any exception.
            SqlIsRunning = false;
        }
    }

    /// <summary>True when no session is open — drives the "Open a log" placeholder card.</summary>
    public bool IsEmpty => SessionLineCount == 0;

    /// <summary>
    /// True when a session is open — drives the top bar's ad-hoc-filter visibility
    /// and the analytics body's data-card visibility.
    /// </summary>
    public bool HasSession => SessionLineCount > 0;

    /// <summary>
    /// Tooltip / heading label like "1,234 lines across 3 sources", or empty when no
    /// session is open. Bound by the panel header so the user sees what set is being
    /// scanned. Session-derived display only (Card 1.8): never an analytics signal.
    /// </summary>
    public string SessionScopeLabel
    {
        get
        {
            // With zero lines the label is empty, whatever the source count.
            if (SessionLineCount == 0)
            {
                return string.Empty;
            }

            // Only an exact count of 1 takes the singular word. For example, 1 line and 3 sources
            // gives "1 line across 3 sources".
            var lineWord = SessionLineCount == 1 ? "line" : "lines";
            var sourceWord = SessionSourceCount == 1 ? "source" : "sources";
            // lint: DeterministicStringFormattingRule
            return string.Create(
                CultureInfo.InvariantCulture,
                $"{SessionLineCount:N0} {lineWord} across {SessionSourceCount} {sourceWord}");
        }
    }

    /// <summary>
    /// Bulk-loads the given line set into the analytics service, then refreshes every
    /// card and the histogram. Catalog slices arrive null-coalesced to empty rather
    /// than null so the panel never has to handle a partial-null state — the rankings
    /// just come out empty when no catalog has been published for the session.
    /// Called whenever the open session changes (post-load, post-detail, post-clear).
    /// </summary>
    public async System.Threading.Tasks.Task LoadSessionAsync(
        IReadOnlyList<LogLine> lines,
        IReadOnlyList<Garneno.Core.Models.LogSource> sources,
        IReadOnlyList<Template>? templates = null,
        IReadOnlyList<ModelEntity>? entities = null,
        System.Threading.CancellationToken cancellationToken = default)
    {
        // Templates and entities may be null and are passed through to the service unchanged. Only
        // lines and sources are required.
        System.ArgumentNullException.ThrowIfNull(lines);
        System.ArgumentNullException.ThrowIfNull(sources);

        // LoadAsync must complete before any query below, because the histogram, cards and matrix
        // all read the service's loaded set.
        await _analyticsService.LoadAsync(lines, sources, templates, entities, cancellationToken).ConfigureAwait(true);

        // The counts are set only after the load, so HasSession stays false while loading. A kind
        // switch in that window therefore does not query the service.
        SessionLineCount = lines.Count;
        SessionSourceCount = sources.Count;

        // The histogram takes its time bounds from the lines passed in, not from the service.
        await RebuildHistogramAsync(lines, cancellationToken).ConfigureAwait(true);
        await RebuildCardsAsync(cancellationToken).ConfigureAwait(true);
    }

    /// <summary>Releases any previously-loaded session and clears every card on screen.</summary>
    public void Clear()
    {
        // Zeroing the line count flips IsEmpty and HasSession. The SQL runner's query, status and
        // results are left untouched.
        SessionLineCount = 0;
        SessionSourceCount = 0;
        HistogramSeries = System.Array.Empty<LiveChartsCore.ISeries>();
        HistogramXAxes = System.Array.Empty<LiveChartsCore.Kernel.Sketches.ICartesianAxis>();
        HistogramBucketLabel = string.Empty;
        SeverityRows = System.Array.Empty<SeverityRow>();
        TopSources = System.Array.Empty<Ranking>();
        TopEntities = System.Array.Empty<Ranking>();
        TopTemplates = System.Array.Empty<Ranking>();
        MatrixColumnKeys = System.Array.Empty<string>();
        MatrixRows = System.Array.Empty<MatrixRow>();
        MatrixSummary = string.Empty;
    }

    /// <summary>
    /// Picks a time-bucket width from the session span. Thinner buckets for short
    /// sessions so the histogram has visual texture; wider buckets for long sessions so
    /// the chart doesn't get unreadable. Targets ~30-96 buckets across the bands below.
    /// </summary>
    /// <remarks>
    /// Thin wrapper over <see cref="AnomalyDetector.ChooseBucketSize"/>. The
    /// implementation lives in <c>Garneno.Analytics</c> so the runtime analytics
    /// engine, tests, exporters and triage agents can share the same heuristic as
    /// the UI histogram — see <c>docs/specs/anomaly-detector.md §3.7</c>.
    /// </remarks>
    internal static System.TimeSpan ChooseBucketSize(System.TimeSpan span) =>
        AnomalyDetector.ChooseBucketSize(span);

    /// <summary>
    /// Splits the load set into one column collection per non-zero severity rank
    /// (or Unknown when present) and builds a stacked column chart. Bucket width
    /// is picked from the session span by <see cref="ChooseBucketSize"/> so the
    /// histogram always lands on a clean 30-96 bucket count regardless of session
    /// length.
    /// </summary>
    private async System.Threading.Tasks.Task RebuildHistogramAsync(
        System.Collections.Generic.IReadOnlyList<LogLine> lines,
        System.Threading.CancellationToken cancellationToken)
    {
        // Bound the session by its actual timestamps rather than DateTime.MinValue/MaxValue:
        // LiveChartsCore's MathematicsHelper.DateTimeToDouble calls ToFileTimeUtc on every
        // bucket label, and ToFileTimeUtc throws for any DateTime outside year 1601-9999
        // (which is what the unbounded sentinels landed on). Empty-timestamp sessions fall
        // through to an empty histogram so the user sees "no timestamped lines" rather than
        // a stack trace from inside the chart's measure pass.
        var (firstTs, lastTs) = await System.Threading.Tasks.Task.Run(
            () => ScanTimestampBounds(lines), cancellationToken).ConfigureAwait(true);

        // The scan sets both bounds or neither. Without any timestamps the service is never asked
        // for a histogram and the chart is left empty with an explanatory label.
        if (firstTs is null || lastTs is null)
        {
            HistogramSeries = System.Array.Empty<LiveChartsCore.ISeries>();
            HistogramXAxes = System.Array.Empty<LiveChartsCore.Kernel.Sketches.ICartesianAxis>();
            HistogramBucketLabel = "No timestamped lines — histogram unavailable";
            return;
        }

        var from = firstTs.Value;
        // The upper bound sits one tick past the newest timestamp so the newest line is not left
        // on the window's edge. When every line shares one timestamp, span comes out as one tick
        // rather than zero.
        var to = SaturatingTime.Add(lastTs.Value, System.TimeSpan.FromTicks(1));
        var span = to - from;
        var bucket = ChooseBucketSize(span);

        // A null filter means the whole loaded set is bucketed.
        var buckets = await _analyticsService
            .HistogramAsync(from, to, bucket, filter: null, cancellationToken)
            .ConfigureAwait(true);

        HistogramSeries = BuildSeverityStackedSeries(buckets);
        HistogramXAxes = BuildXAxes(span);
        HistogramBucketLabel = string.Create(
            CultureInfo.InvariantCulture,
            $"Bucket: {FormatBucket(bucket)} · {buckets.Count} buckets");
    }

    /// <summary>
    /// Single linear scan over the load set's timestamps to find the (min, max) pair the
    /// histogram bounds itself against. Bounding by the real session window — rather than
    /// by DateTime.MinValue / MaxValue — is what keeps LiveChartsCore happy: its
    /// MathematicsHelper.DateTimeToDouble calls ToFileTimeUtc on every bucket label, and
    /// ToFileTimeUtc throws for any DateTime outside year 1601-9999. Carve-out from
    /// GARNENO-BASE.md: display-only timestamp arithmetic on the post-parse line set;
    /// no DuckDB SQL, no typed verb, no Argus RPC involved.
    /// </summary>
    internal static (System.DateTimeOffset? First, System.DateTimeOffset? Last) ScanTimestampBounds(
        IReadOnlyList<LogLine> lines)
    {
        System.DateTimeOffset? first = null;
        System.DateTimeOffset? last = null;
        foreach (var line in lines)
        {
            // Lines without a timestamp are skipped, so they count toward SessionLineCount but
            // never move the histogram window.
            if (line.TimestampUtc is not System.DateTimeOffset ts)
            {
                continue;
            }

            // The first timestamped line sets both first and last, because both start out null.
            if (first is null || ts < first.Value)
            {
                first = ts;
            }

            if (last is null || ts > last.Value)
            {
                last = ts;
            }
        }

        return (first, last);
    }

    private static LiveChartsCore.ISeries[] BuildSeverityStackedSeries(
        IReadOnlyList<TimeBucket> buckets)
    {
        // This array fixes the order the severity series are added in, and so their order in the
        // stack and legend. Unknown is always added last.
        var severityRanks = new[]
        {
            Severity.Hint, Severity.Debug, Severity.Info,
            Severity.Warn, Severity.Error, Severity.Critical,
        };
        var series = new System.Collections.Generic.List<LiveChartsCore.ISeries>();

        foreach (var sev in severityRanks)
        {
            // X values use the UTC DateTime of each bucket start, so the axis labels show UTC
            // times.
            var pts = System.Linq.Enumerable.ToArray(
                System.Linq.Enumerable.Select(
                    buckets,
                    b => new DateTimePoint(
                        b.Start.UtcDateTime,
                        (double)b.BySeverity.GetValueOrDefault(sev))));

            // A severity with zero lines in every bucket gets no series at all.
            if (System.Linq.Enumerable.All(pts, p => p.Value.GetValueOrDefault() == 0))
            {
                continue; // skip empty rank-columns so the legend stays tight on small sessions
            }

            // MaxBarWidth = double.MaxValue lifts the library's width cap so each column can fill
            // its bucket slot.
            series.Add(new StackedColumnSeries<DateTimePoint>
            {
                Name = sev.ToString(),
                Values = pts,
                Fill = new SolidColorPaint(SeverityBrushes.Color(sev)),
                Stroke = null,
                MaxBarWidth = double.MaxValue,
            });
        }

        // Lines with no severity are whatever the bucket total holds beyond the summed
        // per-severity counts. For example, a total of 10 with severity counts summing to 7 gives
        // 3 Unknown. Max(0, …) keeps the column from going negative when the severity counts add
        // up to more than the total.
        var unknownPts = System.Linq.Enumerable.ToArray(
            System.Linq.Enumerable.Select(
                buckets,
                b => new DateTimePoint(
                    b.Start.UtcDateTime,
                    System.Math.Max(0, b.TotalCount - System.Linq.Enumerable.Sum(b.BySeverity.Values)))));

        // The Unknown series only appears when at least one bucket has unaccounted lines.
        if (System.Linq.Enumerable.Any(unknownPts, p => p.Value.GetValueOrDefault() > 0))
        {
            series.Add(new StackedColumnSeries<DateTimePoint>
            {
                Name = "Unknown",
                Values = unknownPts,
                Fill = new SolidColorPaint(SeverityBrushes.Unknown),
                Stroke = null,
                MaxBarWidth = double.MaxValue,
            });
        }

        return series.ToArray();
    }

    /// <summary>
    /// Builds the X axis with a label cadence scaled to the session span. The chart
    /// binding stays purely about label formatting and tick cadence.
    /// </summary>
    private static LiveChartsCore.Kernel.Sketches.ICartesianAxis[] BuildXAxes(System.TimeSpan span)
    {
        System.TimeSpan cadence;
        string format;
        // Band edges are inclusive. A span of exactly 2 hours gets 15-minute ticks, and exactly 2
        // days gets hourly ticks. Anything over 30 days gets weekly ticks with two-digit years.
        if (span.TotalHours <= 2)
        {
            cadence = System.TimeSpan.FromMinutes(15);
            format = "HH:mm";
        }
        else if (span.TotalDays <= 2)
        {
            cadence = System.TimeSpan.FromHours(1);
            format = "MM/dd HH:mm";
        }
        else if (span.TotalDays <= 30)
        {
            cadence = System.TimeSpan.FromDays(1);
            format = "MM/dd";
        }
        else
        {
            cadence = System.TimeSpan.FromDays(7);
            format = "MM/dd/yy";
        }

        // Local capture so the lambda doesn't depend on `format` from the lambda-env stack.
        var capturedFormat = format;
        return new LiveChartsCore.Kernel.Sketches.ICartesianAxis[]
        {
            new DateTimeAxis(cadence, (System.DateTime d) => d.ToString(capturedFormat, CultureInfo.InvariantCulture)),
        };
    }

    /// <summary>
    /// Pulls severity / source / entity / template rankings on the worker thread of the
    /// service. Sources and templates fan out as vertical bar charts (bound via
    /// <see cref="IReadOnlyList{T}"/> of <see cref="Ranking"/>, which LiveCharts auto-generates
    /// a column series for). Severity stays an item-list because its semantic colors map better
    /// onto the per-row swatch.
    /// </summary>
    private async System.Threading.Tasks.Task RebuildCardsAsync(System.Threading.CancellationToken cancellationToken)
    {
        // Severity asks for up to 16 rankings while the other cards ask for 10.
        var severity = await _analyticsService.TopByAsync(RankingField.Severity, n: 16, filter: null, cancellationToken).ConfigureAwait(true);
        SeverityRows = BuildSeverityRows(severity);

        TopSources = await _analyticsService.TopByAsync(RankingField.Source, n: 10, filter: null, cancellationToken).ConfigureAwait(true);
        TopTemplates = await _analyticsService.TopByAsync(RankingField.Template, n: 10, filter: null, cancellationToken).ConfigureAwait(true);

        // Filter by the user's currently-selected kind so the chip strip is the single
        // authority for what the entity panel shows. Default is FQDN; switching kinds
        // re-runs this path via OnSelectedEntityKindChanged.
        await ReloadEntitiesAsync(cancellationToken).ConfigureAwait(true);

        // The matrix is built last, after every ranking card has been refreshed.
        await RebuildMatrixAsync(cancellationToken).ConfigureAwait(true);
    }

    /// <summary>
    /// Re-fetches the entity ranking under the current <see cref="SelectedEntityKind"/>
    /// and refreshes the matching label. Called on session rebuild and on kind switch
    /// from the chip strip. Empty rankings collapse into a "none extracted" label so
    /// users see the panel is live but the slot is empty rather than missing.
    /// </summary>
    private async System.Threading.Tasks.Task ReloadEntitiesAsync(
        System.Threading.CancellationToken cancellationToken)
    {
        // Any kind string other than IPv4, IPv6 or Email queries FQDN, though the label below
        // still shows the selected string as is.
        var field = SelectedEntityKind switch
        {
            "IPv4" => RankingField.Ipv4,
            "IPv6" => RankingField.Ipv6,
            "Email" => RankingField.Email,
            _ => RankingField.Fqdn,
        };
        TopEntities = await _analyticsService
            .TopByAsync(field, n: 10, filter: null, cancellationToken).ConfigureAwait(true);
        // An empty ranking still gets a label, so the card reads as "none extracted" rather than
        // blank.
        TopEntitiesLabel = TopEntities.Count == 0
            ? string.Create(CultureInfo.InvariantCulture, $"Top {SelectedEntityKind} — none extracted")
            : string.Create(CultureInfo.InvariantCulture, $"Top {SelectedEntityKind}");
    }

    /// <summary>
    /// Card 4.11 heatmap cell palette. Anchored on the brand <c>#1976D2</c>
    /// teal/blue at full opacity for the densest cell — every other cell is the
    /// same channels at <c>alpha = 64 + round(191 * (value / maxValue))</c>, so
    /// the heat-from-zero ramp tops out at a comfortably saturated blue without
    /// turning the loudest template into a flashbulb. Empty cells get
    /// <c>#00000000</c> (fully transparent) so the heatmap card's surface stays
    /// visible behind the catalog's typical sparse pivot. Pulled out as its own
    /// helper so the <see cref="BuildMatrix"/> path and any future preview /
    /// snapshot consumer share the same contrast values rather than re-stating
    /// the formula at every site.
    /// </summary>
    internal static string HeatmapColor(int value, int maxValue)
    {
        if (value <= 0 || maxValue <= 0)
        {
            return "#00000000";
        }

        // The ratio is clamped to 1, so alpha always stays in 64..255. For example, value 50 with
        // max 200 gives ratio 0.25 and alpha 64 + round(47.75) = 112, so the result is
        // "#701976D2". Value equal to max gives "#FF1976D2".
        var ratio = System.Math.Min(1d, (double)value / maxValue);
        var alpha = 64 + (int)System.Math.Round(191d * ratio);
        // The string is #AARRGGBB: two hex alpha digits followed by the fixed 1976D2 colour.
        return System.FormattableString.Invariant($"#{alpha:X2}1976D2");
    }

    /// <summary>
    /// Hits the analytics service's source × template pivot, slices the inbound
    /// rows / columns to the panel's render budget, and stamps a
    /// caption that tells the user when the on-screen view is a slice of the
    /// full pivot. Called exclusively by <see cref="RebuildCardsAsync"/>;
    /// <see cref="Clear"/> wipes the same fields so the panel resets without
    /// running the analytics path.
    /// </summary>
    private async System.Threading.Tasks.Task RebuildMatrixAsync(System.Threading.CancellationToken cancellationToken)
    {
        var pivot = await _analyticsService
            .PivotAsync(PivotField.Source, PivotField.Template, filter: null, cancellationToken)
            .ConfigureAwait(true);
        // Take keeps the first MatrixColCap columns and MatrixRowCap rows in the order the pivot
        // returned them. Trimming happens before BuildMatrix, so the colour scale follows the
        // visible grid.
        var (trimmedColumns, trimmedRows) = BuildMatrix(
            System.Linq.Enumerable.ToList(System.Linq.Enumerable.Take(pivot.ColumnKeys, MatrixColCap)),
            System.Linq.Enumerable.ToList(System.Linq.Enumerable.Take(pivot.Rows, MatrixRowCap)));

        MatrixColumnKeys = trimmedColumns;
        MatrixRows = trimmedRows;

        // If either dimension is empty, both lists are empty, HasMatrix is false and no caption is
        // shown.
        if (trimmedRows.Count == 0 || trimmedColumns.Count == 0)
        {
            MatrixSummary = string.Empty;
            return;
        }

        // Truncation is judged against the untrimmed pivot counts, so the caption says "(top by
        // total…)" whenever either dimension exceeded its cap.
        var truncated = pivot.ColumnKeys.Count > MatrixColCap
                        || pivot.Rows.Count > MatrixRowCap;
        // lint: DeterministicStringFormattingRule
        MatrixSummary = string.Format(
            CultureInfo.InvariantCulture,
            "{0} template{1} × {2} source{3}{4}",
            trimmedRows.Count,
            trimmedRows.Count == 1 ? string.Empty : "s",
            trimmedColumns.Count,
            trimmedColumns.Count == 1 ? string.Empty : "s",
            truncated ? " (top by total — full grid in SQL panel)" : string.Empty);
    }

    /// <summary>
    /// Builds the panel's rendering shape with a <c>maxCount</c> scan over the
    /// kept cells so <see cref="HeatmapColor"/> has a stable denominator. Each
    /// cell string is rendered <see cref="CultureInfo.InvariantCulture"/> for the
    /// thousands-separator, and cells with zero count collapse to the
    /// transparent <c>#00000000</c> so the heatmap card surface stays visible
    /// behind them — the heatmap shouldn't paint a wash of color across an
    /// empty cell.
    /// </summary>
    internal static (IReadOnlyList<string> ColumnKeys, IReadOnlyList<MatrixRow> Rows) BuildMatrix(
        IReadOnlyList<string> keptColumns,
        IReadOnlyList<PivotRow> keptRows)
    {
        // If either list is empty, the result is empty in both dimensions so the column keys and
        // rows never disagree.
        if (keptColumns.Count == 0 || keptRows.Count == 0)
        {
            return (System.Array.Empty<string>(), System.Array.Empty<MatrixRow>());
        }

        // maxCount covers only the kept rows and columns, so the densest visible cell gets full
        // alpha even when a trimmed-off cell holds a larger count.
        var maxCount = 0;
        foreach (var row in keptRows)
        {
            foreach (var key in keptColumns)
            {
                var cellCount = row.Cells.GetValueOrDefault(key);
                if (cellCount > maxCount)
                {
                    maxCount = cellCount;
                }
            }
        }

        var rows = new System.Collections.Generic.List<MatrixRow>();
        foreach (var pivotRow in keptRows)
        {
            var cells = new System.Collections.Generic.List<MatrixCell>();
            foreach (var key in keptColumns)
            {
                // A source missing from a row's Cells reads as 0. It then renders as empty text
                // with a transparent colour.
                var count = pivotRow.Cells.GetValueOrDefault(key);
                var text = count == 0
                    ? string.Empty
                    : count.ToString("N0", CultureInfo.InvariantCulture);
                cells.Add(new MatrixCell(count, text, HeatmapColor(count, maxCount)));
            }

            // RowTotal is taken from the pivot row as returned, not summed from the kept cells.
            rows.Add(new MatrixRow(pivotRow.RowKey, pivotRow.RowTotal, cells));
        }

        // Column keys are returned as passed in, so each row's cells line up index-for-index with
        // them.
        return (keptColumns, rows);
    }

    private static IReadOnlyList<SeverityRow> BuildSeverityRows(IReadOnlyList<Ranking> ranks)
    {
        if (ranks.Count == 0)
        {
            return System.Array.Empty<SeverityRow>();
        }

        // Shares are relative to the sum of the returned rankings, which are capped at 16 by the
        // caller, not to the session line count. A zero total gives every row a share of 0 instead
        // of dividing by zero.
        var total = System.Linq.Enumerable.Sum(ranks, r => r.Count);
        var rows = new System.Collections.Generic.List<SeverityRow>();
        rows.AddRange(System.Linq.Enumerable.Select(
            ranks,
            r => new SeverityRow(
                r.Key,
                r.Count,
                total > 0 ? (double)r.Count / total : 0d,
                SeverityColorHexFor(r.Key))));
        return rows;
    }

    /// <summary>A severity bucket's swatch color, matching the log grid's severity brushes.</summary>
    private static string SeverityColorHexFor(string severity) =>
        System.Enum.TryParse<Garneno.Core.Models.Severity>(severity, ignoreCase: true, out var parsed)
            ? parsed switch
            {
                Garneno.Core.Models.Severity.Error or Garneno.Core.Models.Severity.Critical => "#C2185B",
                Garneno.Core.Models.Severity.Warn => "#B45309",
                Garneno.Core.Models.Severity.Trace or Garneno.Core.Models.Severity.Debug => "#BDBDBD",
                _ => "#6B6B76",
            }
            : "#9E9E9E";

    private static string FormatBucket(System.TimeSpan bucket)
    {
        // Whole days, hours and minutes are each rounded with N0, and the unit word is always
        // singular. For example, 15 minutes gives "15 min" and 2 hours gives "2 hour".
        if (bucket.TotalDays >= 1)
        {
            return string.Create(CultureInfo.InvariantCulture, $"{bucket.TotalDays:N0} day");
        }

        if (bucket.TotalHours >= 1)
        {
            return string.Create(CultureInfo.InvariantCulture, $"{bucket.TotalHours:N0} hour");
        }

        return string.Create(CultureInfo.InvariantCulture, $"{bucket.TotalMinutes:N0} min");
    }

    /// <summary>
    /// Re-fetches the entity ranking when the operator flips the kind chip strip,
    /// so the single Top Entities card always reflects the currently-picked kind
    /// rather than carrying forward stale data from a previous pick.
    /// </summary>
    partial void OnSelectedEntityKindChanged(string value)
    {
        // Reloading only happens with a session open. The reload is not awaited and runs with no
        // cancellation token, so a later switch does not stop an earlier one.
        if (HasSession)
        {
            _ = ReloadEntitiesAsync(System.Threading.CancellationToken.None);
        }
    }
}
