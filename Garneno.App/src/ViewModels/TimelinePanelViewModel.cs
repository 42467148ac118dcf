/*
 * Holds the state behind a log timeline panel and turns it into chart and card data. LoadTimeline
 * stores the buckets, sources and optional clusters, builds one coloured visibility track per
 * source, and then rebuilds three views: per-source column series with an x axis sized to the time
 * span, a histogram stacked by severity plus a per-source heatmap, and incident cards. Position in
 * the source list links _sources, SourceTracks and Palette, so a source's checkbox swatch and its
 * series share one colour. Changing the display mode rebuilds only the series, and each track is
 * handed RebuildSeries; the volume charts and incidents change only on the next LoadTimeline.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Garneno.Core.Analysis;
using Garneno.Core.Models;
using LiveChartsCore;
using LiveChartsCore.Defaults;
using LiveChartsCore.Kernel.Sketches;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting;
using SkiaSharp;

namespace Garneno.App.ViewModels;

/// <summary>
/// LiveCharts2 backed timeline with three view modes (Swimlanes / Volume & heatmap / Incidents),
/// a stacked/side-by-side toggle (swimlane mode only), per-source visibility checkboxes (hide
/// noisy sources without a query round-trip), and ChartSpec export.
/// </summary>
public sealed partial class TimelinePanelViewModel : ObservableObject
{
    /// <summary>
    /// These three fields are the shared input for every builder below. They start empty, so
    /// HasTimelineData and the build methods work before the first load.
    /// </summary>
    private IReadOnlyList<TimelineBucket> _buckets;
    private IReadOnlyList<LogSource> _sources;
    private IReadOnlyList<CrossSourceClusterContext> _clusters;

    [ObservableProperty]
    private ISeries[] _series;

    [ObservableProperty]
    private ICartesianAxis[] _xAxes;

    [ObservableProperty]
    private ICartesianAxis[] _yAxes;

    [ObservableProperty]
    private TimelineDisplayMode _displayMode;

    /// <summary>
    /// Indexes ViewModeLabels: 0, 1 and 2 select the three Is*View flags, and any other value
    /// leaves all three false.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSwimlanesView))]
    [NotifyPropertyChangedFor(nameof(IsVolumeView))]
    [NotifyPropertyChangedFor(nameof(IsIncidentsView))]
    private int _selectedViewModeIndex;

    [ObservableProperty]
    private InlineChartViewModel _histogramChart;

    [ObservableProperty]
    private InlineChartViewModel _heatmapChart;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasIncidents))]
    private IReadOnlyList<IncidentCard> _incidents;

    /// <summary>
    /// Per-source visibility checkboxes. Toggling one re-renders the chart so noisy sources can
    /// be filtered out of the timeline without re-running a query.
    /// </summary>
    public ObservableCollection<SourceTrackItem> SourceTracks { get; }

    /// <summary>
    /// This is computed and not generated, so OnDisplayModeChanged raises its change notification
    /// by hand.
    /// </summary>
    public bool IsStacked => DisplayMode == TimelineDisplayMode.Stacked;

    public bool HasSourceTracks => SourceTracks.Count > 0;

    public IReadOnlyList<string> ViewModeLabels { get; }

    public bool IsSwimlanesView => SelectedViewModeIndex == 0;

    public bool IsVolumeView => SelectedViewModeIndex == 1;

    public bool IsIncidentsView => SelectedViewModeIndex == 2;

    /// <summary>Active chart spec for export — re-built whenever the timeline reloads.</summary>
    public ChartSpec? ExportChartSpec { get; private set; }

    public bool HasIncidents => Incidents.Count > 0;

    /// <summary>
    /// This is computed from a plain field, so LoadTimeline raises its change notification
    /// explicitly.
    /// </summary>
    public bool HasTimelineData => _buckets.Count > 0;

    public IRelayCommand ToggleDisplayModeCommand { get; }

    public TimelinePanelViewModel()
    {
        _buckets = Array.Empty<TimelineBucket>();
        _sources = Array.Empty<LogSource>();
        _clusters = Array.Empty<CrossSourceClusterContext>();
        SourceTracks = new ObservableCollection<SourceTrackItem>();
        _series = Array.Empty<ISeries>();

        // This is the default hourly axis shown before any load; RebuildXAxis replaces it once
        // buckets exist.
        _xAxes = new ICartesianAxis[]
        {
            new DateTimeAxis(TimeSpan.FromHours(1), d => d.ToString("HH:mm", CultureInfo.InvariantCulture)),
        };
        _yAxes = new ICartesianAxis[] { new Axis { Name = "Events" } };

        ViewModeLabels = ["Swimlanes", "Volume & heatmap", "Incidents"];
        _incidents = Array.Empty<IncidentCard>();

        ToggleDisplayModeCommand = new RelayCommand(OnToggleDisplayMode);
    }

    /// <summary>Loads buckets and rebuilds all chart series + auxiliary views.</summary>
    public void LoadTimeline(
        IEnumerable<TimelineBucket> buckets,
        IReadOnlyList<LogSource> sources,
        IReadOnlyList<CrossSourceClusterContext>? clusters = null)
    {
        ArgumentNullException.ThrowIfNull(buckets);
        ArgumentNullException.ThrowIfNull(sources);
        // The spread turns the sequence into an indexable collection, enumerated once, which
        // RebuildXAxis and BucketLabelFormat need for the [0] and [^1] lookups.
        _buckets = [.. buckets];
        _sources = sources;
        _clusters = clusters ?? Array.Empty<CrossSourceClusterContext>();

        // Tracks are rebuilt index-aligned with sources, and each takes colour i modulo 8, so the
        // ninth source reuses the first colour. As an example, (66, 133, 244) gives the swatch
        // "#4285F4".
        SourceTracks.Clear();
        for (var i = 0; i < sources.Count; i++)
        {
            var color = Palette[i % Palette.Length];
            var hex = string.Create(CultureInfo.InvariantCulture, $"#{color.Red:X2}{color.Green:X2}{color.Blue:X2}");
            SourceTracks.Add(new SourceTrackItem(sources[i].DisplayName, hex, RebuildSeries));
        }

        // Neither flag is a generated property, so both are raised here after the fields change.
        OnPropertyChanged(nameof(HasSourceTracks));
        OnPropertyChanged(nameof(HasTimelineData));
        // Each builder reads only the fields set above, and the three rebuild independently of one
        // another.
        RebuildSeries();
        BuildVolumeCharts();
        BuildIncidents();
    }

    /// <summary>
    /// Eight colours, picked by source position modulo the array length in both LoadTimeline and
    /// RebuildSeries.
    /// </summary>
    private static readonly SKColor[] Palette =
    {
        new(66, 133, 244),
        new(219, 68, 55),
        new(15, 157, 88),
        new(244, 180, 0),
        new(171, 71, 188),
        new(0, 172, 193),
        new(255, 112, 67),
        new(67, 160, 71),
    };

    private void OnToggleDisplayMode() =>
        DisplayMode = DisplayMode == TimelineDisplayMode.Stacked
            ? TimelineDisplayMode.Overlaid
            : TimelineDisplayMode.Stacked;

    /// <summary>
    /// This is the generated hook that runs after DisplayMode changes. It refreshes the derived
    /// flag and redraws, so the toggle command only has to flip the value.
    /// </summary>
    partial void OnDisplayModeChanged(TimelineDisplayMode value)
    {
        OnPropertyChanged(nameof(IsStacked));
        RebuildSeries();
    }

    private void RebuildSeries()
    {
        // Without sources or buckets the chart is emptied, and the x axis keeps its previous
        // ticks.
        if (_sources.Count == 0 || _buckets.Count == 0)
        {
            Series = Array.Empty<ISeries>();
            return;
        }

        var seriesList = new List<ISeries>(_sources.Count);

        for (var srcIdx = 0; srcIdx < _sources.Count; srcIdx++)
        {
            // Hidden tracks are skipped, so Series can hold fewer entries than _sources. The count
            // check keeps the lookup in range if the two lists ever differ in length.
            if (srcIdx < SourceTracks.Count && !SourceTracks[srcIdx].IsVisible)
            {
                continue;
            }

            var src = _sources[srcIdx];
            var color = Palette[srcIdx % Palette.Length];

            // Each series gets one point per bucket, placed at the bucket's start. A source
            // missing from PerSourceCount counts as 0, so every series has the same number of
            // points.
            var values = _buckets
                .Select(b => new DateTimePoint(
                    b.StartUtc.UtcDateTime,
                    b.PerSourceCount.GetValueOrDefault(src.Id, 0)))
                .ToArray();

            ISeries series;
            // Overlaid columns use alpha 200 so that overlapping bars stay visible, while stacked
            // columns are opaque. MaxBarWidth at its maximum lets columns fill their slot.
            if (DisplayMode == TimelineDisplayMode.Overlaid)
            {
                series = new ColumnSeries<DateTimePoint>
                {
                    Name = src.DisplayName,
                    Values = values,
                    Fill = new SolidColorPaint(color.WithAlpha(200)),
                    Stroke = null,
                    MaxBarWidth = double.MaxValue,
                };
            }
            else
            {
                series = new StackedColumnSeries<DateTimePoint>
                {
                    Name = src.DisplayName,
                    Values = values,
                    Fill = new SolidColorPaint(color),
                    Stroke = null,
                    MaxBarWidth = double.MaxValue,
                };
            }

            seriesList.Add(series);
        }

        Series = seriesList.ToArray();
        RebuildXAxis();
    }

    private void RebuildXAxis()
    {
        if (_buckets.Count == 0)
        {
            return;
        }

        // The span runs from the first bucket's start to the last bucket's end, in list order.
        var totalSpan = _buckets[^1].EndUtc - _buckets[0].StartUtc;

        TimeSpan unit;
        string capturedFormat;

        // The thresholds pick the tick size and label format. For example, a 36-hour span gives
        // hourly ticks labelled "MM/dd HH:mm", and a 10-day span gives daily "MM/dd" ticks.
        if (totalSpan.TotalHours <= 2)
        {
            unit = TimeSpan.FromMinutes(15);
            capturedFormat = "HH:mm";
        }
        else if (totalSpan.TotalDays <= 2)
        {
            unit = TimeSpan.FromHours(1);
            capturedFormat = "MM/dd HH:mm";
        }
        else if (totalSpan.TotalDays <= 30)
        {
            unit = TimeSpan.FromDays(1);
            capturedFormat = "MM/dd";
        }
        else
        {
            unit = TimeSpan.FromDays(7);
            capturedFormat = "MM/dd/yy";
        }

        XAxes = new ICartesianAxis[]
        {
            new DateTimeAxis(unit, d => d.ToString(capturedFormat, CultureInfo.InvariantCulture)),
        };
    }

    /// <summary>
    /// Fixes the order of segments within each bucket, from least to most severe.
    /// </summary>
    private static readonly Severity[] SeverityOrder =
    {
        Severity.Trace,
        Severity.Debug,
        Severity.Info,
        Severity.Warning,
        Severity.Error,
        Severity.Fatal,
    };

    private void BuildVolumeCharts()
    {
        if (_buckets.Count == 0)
        {
            HistogramChart = null;
            HeatmapChart = null;
            ExportChartSpec = null;
            return;
        }

        // The histogram and heatmap share this format, so their bucket labels match.
        var labelFormat = BucketLabelFormat();

        var segments = new List<StackedBarSegment>();
        foreach (var bucket in _buckets)
        {
            var label = bucket.StartUtc.UtcDateTime.ToString(labelFormat, CultureInfo.InvariantCulture);
            foreach (var sev in SeverityOrder)
            {
                var count = bucket.SeverityBreakdown.GetValueOrDefault(sev, 0);
                // Zero counts add no segment. If no bucket has any severity count, the chart, the
                // histogram and the export spec are all null.
                if (count > 0)
                {
                    segments.Add(new StackedBarSegment(label, sev.ToString(), count));
                }
            }
        }

        var chart = segments.Count == 0
            ? null
            : ChartSpec.StackedBar("Events per bucket (by severity)",
                new StackedBarChartData(segments, "Time (UTC)", "Events"));

        ExportChartSpec = chart;
        HistogramChart = chart is null ? null : new InlineChartViewModel(chart);

        // Finds the largest count in any bucket/source cell, which normalises the heatmap to 0..1.
        // For example, with a maximum of 40, a cell of 10 becomes 0.25.
        var maxPerBucket = 0L;
        foreach (var bucket in _buckets)
        {
            foreach (var source in _sources)
            {
                maxPerBucket = Math.Max(maxPerBucket, (long)bucket.PerSourceCount.GetValueOrDefault(source.Id, 0));
            }
        }

        // When every cell is zero or there are no sources, no heatmap is built, which also avoids
        // dividing by zero.
        if (maxPerBucket <= 0 || _sources.Count == 0)
        {
            HeatmapChart = null;
            return;
        }

        // There is one row per source and one cell per bucket, zero-count buckets included, so the
        // grid is complete.
        var cells = new List<HeatmapCell>();
        foreach (var source in _sources)
        {
            foreach (var bucket in _buckets)
            {
                var count = bucket.PerSourceCount.GetValueOrDefault(source.Id, 0);
                var label = bucket.StartUtc.UtcDateTime.ToString(labelFormat, CultureInfo.InvariantCulture);
                cells.Add(new HeatmapCell(source.DisplayName, label, (double)count / maxPerBucket));
            }
        }

        HeatmapChart = new InlineChartViewModel(
            ChartSpec.Heatmap("Activity by source", new HeatmapChartData(cells, "Time (UTC)", "Source")));
    }

    private void BuildIncidents()
    {
        // Without buckets no cards are produced, even when clusters were supplied.
        if (_buckets.Count == 0)
        {
            Incidents = Array.Empty<IncidentCard>();
            return;
        }

        var cards = new List<IncidentCard>();

        // Each cluster becomes one card whose contributors are sorted by count, largest first. Its
        // event count is the sum of all contributor counts.
        foreach (var cluster in _clusters)
        {
            var contributors = new List<IncidentContributor>();
            contributors.AddRange(cluster.ContributorEventCounts
                .OrderByDescending(kv => kv.Value)
                .Select(kv => new IncidentContributor(kv.Key, kv.Value)));
            var contributorsView = contributors.AsReadOnly();
            var plural = contributorsView.Count == 1 ? "source" : "sources";
            cards.Add(new IncidentCard(
                string.Create(CultureInfo.InvariantCulture,
                    $"Cross-source spike ({contributorsView.Count} {plural})"),
                FormatRange(cluster.StartUtc, cluster.EndUtc),
                cluster.ContributorEventCounts.Values.Sum(),
                "Correlated anomaly — multiple sources spiked together in this window.",
                contributorsView));
        }

        // Totals sum every entry in PerSourceCount, so sources hidden by their checkbox still
        // count here.
        var totals = _buckets
            .Select(b => (long)b.PerSourceCount.Values.Sum())
            .ToArray();

        // Spikes need at least three buckets. The threshold is the mean plus twice the population
        // standard deviation. For totals 10, 10, 10, 10 and 60, the mean is 20, the variance 400,
        // σ 20 and the threshold 60, so the last bucket qualifies at a factor of about 3x.
        if (totals.Length >= 3)
        {
            var mean = totals.Average();
            var variance = totals.Average(t => (t - mean) * (t - mean));
            var stdev = Math.Sqrt(variance);
            var threshold = mean + (2.0 * stdev);

            for (var i = 0; i < _buckets.Count; i++)
            {
                var count = totals[i];
                // A bucket passes only if it reaches the threshold, where equality counts, and
                // also has at least 10 events.
                if (count < threshold || count < 10)
                {
                    continue;
                }

                // Buckets that start inside a cluster window are skipped, so one period is not
                // reported as both a cluster and a spike.
                if (IsWithinAnyCluster(_buckets[i].StartUtc))
                {
                    continue;
                }

                var contributors = new List<IncidentContributor>();
                // Lists at most five sources with non-zero counts, largest first, named through
                // SourceName.
                contributors.AddRange(_buckets[i].PerSourceCount
                    .Where(kv => kv.Value > 0)
                    .OrderByDescending(kv => kv.Value)
                    .Take(5)
                    .Select(kv => new IncidentContributor(SourceName(kv.Key), kv.Value)));
                var contributorsView = contributors.AsReadOnly();
                // The guard keeps the factor at 0 instead of dividing by a zero mean.
                var factor = mean > 0 ? count / mean : 0;
                cards.Add(new IncidentCard(
                    "Activity spike",
                    FormatRange(_buckets[i].StartUtc, _buckets[i].EndUtc),
                    (int)Math.Min(count, int.MaxValue),
                    string.Create(CultureInfo.InvariantCulture, $"{count:N0} events in this window (~{factor:0.#}x the average)."),
                    contributorsView));
            }
        }

        // Cluster and spike cards compete in one ranking by event count, and only the top 12 are
        // kept. OrderByDescending is stable, so ties keep cluster cards ahead of spike cards.
        var sorted = new List<IncidentCard>();
        sorted.AddRange(cards.OrderByDescending(c => c.EventCount).Take(12));
        Incidents = sorted.AsReadOnly();
    }

    private string BucketLabelFormat()
    {
        if (_buckets.Count == 0)
        {
            return "HH:mm";
        }

        var span = _buckets[^1].EndUtc - _buckets[0].StartUtc;
        // Past one day the time alone is ambiguous, so the date is included.
        return span.TotalDays > 1 ? "MM/dd HH:mm" : "HH:mm";
    }

    /// <summary>
    /// Windows are half-open: a bucket starting exactly at a cluster's end does not count as inside
    /// it.
    /// </summary>
    private bool IsWithinAnyCluster(DateTimeOffset time)
    {
        foreach (var cluster in _clusters)
        {
            if (time >= cluster.StartUtc && time < cluster.EndUtc)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Finds the name by a linear scan, and returns "?" for an id that is not among the loaded
    /// sources.
    /// </summary>
    private string SourceName(Guid sourceId)
    {
        foreach (var src in _sources)
        {
            if (src.Id == sourceId)
            {
                return src.DisplayName;
            }
        }

        return "?";
    }

    /// <summary>
    /// The end shows only its time, so a range that crosses midnight carries the start date alone.
    /// </summary>
    private static string FormatRange(DateTimeOffset start, DateTimeOffset end) =>
        string.Create(CultureInfo.InvariantCulture, $"{start.UtcDateTime:MM-dd HH:mm} → {end.UtcDateTime:HH:mm} UTC");
}
