/*
 * Turns a ChartSpec into what a chart view binds to: LiveCharts series and axes for cartesian
 * kinds, or a monospaced text block for the table kind. The constructor records the title and
 * which of the two flags is set, then hands the JSON payload to Build. Build picks one builder by
 * kind. Each builder deserializes its own data shape and replaces Series, XAxes, YAxes or
 * FormattedTable. A payload that fails JSON parsing keeps the defaults, so the view still shows
 * the title. Series colors come from a shared six-entry palette indexed by series position.
 */
using System.Text;
using System.Text.Json;
using LiveChartsCore;
using LiveChartsCore.Defaults;
using LiveChartsCore.Kernel.Sketches;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Drawing.Geometries;
using LiveChartsCore.SkiaSharpView.Painting;
using Garneno.Core.Models;
using ChartKind = Garneno.Core.Models.ChartKind;
using SkiaSharp;

namespace Garneno.App.ViewModels;

public sealed class InlineChartViewModel
{
    /// <summary>
    /// Multi-series builders pick Palette[i % Palette.Length], so a seventh series reuses the first
    /// color.
    /// </summary>
    private static readonly SKColor[] Palette =
    {
        new(66, 133, 244),
        new(219, 68, 55),
        new(15, 157, 88),
        new(244, 180, 0),
        new(171, 71, 188),
        new(0, 172, 193)
    };

    public InlineChartViewModel(ChartSpec spec)
    {
        ArgumentNullException.ThrowIfNull(spec);
        Title = spec.Title;
        IsTableChart = spec.Kind == ChartKind.Table;
        IsCartesianChart = !IsTableChart;

        // A null payload skips building, leaving no series and one default axis per direction.
        // Only JsonException is caught; other exceptions from a builder reach the caller.
        if (spec.DataPayload is not null)
        {
            try
            {
                Build(spec);
            }
            catch (JsonException)
            {
                // Malformed payload — show the title and nothing else.
            }
        }
    }

    public string Title { get; }
    public ISeries[] Series { get; private set; } = [];
    /// <summary>
    /// One plain axis per direction by default, so a bound chart has axes even when nothing was
    /// built.
    /// </summary>
    public ICartesianAxis[] XAxes { get; private set; } = [new Axis()];
    public ICartesianAxis[] YAxes { get; private set; } = [new Axis()];
    public bool IsCartesianChart { get; }
    public bool IsTableChart { get; }
    public string FormattedTable { get; private set; } = string.Empty;

    private void Build(ChartSpec spec)
    {
        // A kind with no case here keeps the default empty chart.
        switch (spec.Kind)
        {
            case ChartKind.Bar:
                // The null-forgiving operator relies on the constructor calling Build only when
                // DataPayload is non-null.
                BuildBar(spec.DataPayload!);
                break;
            case ChartKind.StackedBar:
                BuildStackedBar(spec.DataPayload!);
                break;
            case ChartKind.Timeline:
                BuildTimeline(spec.DataPayload!);
                break;
            case ChartKind.Heatmap:
                BuildHeatmap(spec.DataPayload!);
                break;
            case ChartKind.Scatter:
                BuildScatter(spec.DataPayload!);
                break;
            case ChartKind.Table:
                BuildTable(spec.DataPayload!);
                break;
        }
    }

    private void BuildBar(string json)
    {
        var data = JsonSerializer.Deserialize<BarChartData>(json);
        // Deserialize yields null for a JSON literal null; returning here keeps the defaults.
        if (data is null) return;

        Series = new ISeries[]
        {
            new ColumnSeries<double>
            {
                Values = data.Items.Select(p => p.Value).ToArray(),
                Fill = new SolidColorPaint(Palette[0])
            }
        };

        var labels = data.Items.Select(p => p.Label).ToArray();
        XAxes = new ICartesianAxis[]
        {
            new Axis
            {
                Labels = labels,
                Name = data.XAxisLabel,
                LabelsRotation = labels.Length > 6 ? 45 : 0
            }
        };
        YAxes = new ICartesianAxis[] { new Axis { Name = data.YAxisLabel } };
    }

    private void BuildStackedBar(string json)
    {
        var data = JsonSerializer.Deserialize<StackedBarChartData>(json);
        if (data is null) return;

        // Both lists keep first-appearance order and compare ordinally, so "North" and "north" are
        // separate categories.
        var categories = data.Segments.Select(s => s.Category).Distinct(StringComparer.Ordinal).ToArray();
        var subCategories = data.Segments.Select(s => s.SubCategory).Distinct(StringComparer.Ordinal).ToArray();

        var series = new List<ISeries>(subCategories.Length);
        for (var i = 0; i < subCategories.Length; i++)
        {
            var sub = subCategories[i];
            // Each subcategory becomes one stacked series holding one value per category, in
            // category order. A missing pair contributes 0 and duplicates use the first match. For
            // example, segments (A,x,3) and (B,y,5) give x = [3,0] and y = [0,5].
            series.Add(new StackedColumnSeries<double>
            {
                Values = categories.Select(cat =>
                    (double)(data.Segments.FirstOrDefault(s => string.Equals(s.Category, cat, StringComparison.Ordinal)
                                                      && string.Equals(s.SubCategory, sub, StringComparison.Ordinal))?.Value ?? 0)).ToArray(),
                Name = sub,
                Fill = new SolidColorPaint(Palette[i % Palette.Length])
            });
        }

        Series = series.ToArray();
        XAxes = new ICartesianAxis[] { new Axis { Labels = categories, Name = data.XAxisLabel } };
        YAxes = new ICartesianAxis[] { new Axis { Name = data.YAxisLabel } };
    }

    private void BuildTimeline(string json)
    {
        var data = JsonSerializer.Deserialize<TimelineChartData>(json);
        if (data is null) return;

        var series = new List<ISeries>(data.Series.Count);
        for (var i = 0; i < data.Series.Count; i++)
        {
            var s = data.Series[i];
            series.Add(new LineSeries<DateTimePoint>
            {
                Values = s.Points.Select(p => new DateTimePoint(
                    DateTimeOffset.Parse(p.TimestampUtc, System.Globalization.CultureInfo.InvariantCulture).UtcDateTime,
                    p.Count)).ToArray(),
                Name = s.Label,
                Fill = null,
                Stroke = new SolidColorPaint(Palette[i % Palette.Length], 2f),
                GeometryFill = new SolidColorPaint(Palette[i % Palette.Length]),
                GeometrySize = 4
            });
        }

        Series = series.ToArray();
        XAxes = new ICartesianAxis[]
        {
            new DateTimeAxis(TimeSpan.FromHours(1), d => d.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture))
            {
                Name = data.XAxisLabel
            }
        };
        // A missing Y label falls back to "Events".
        YAxes = new ICartesianAxis[] { new Axis { Name = data.YAxisLabel ?? "Events" } };
    }

    private void BuildHeatmap(string json)
    {
        var data = JsonSerializer.Deserialize<HeatmapChartData>(json);
        if (data is null) return;

        var rows = data.Cells.Select(c => c.Row).Distinct(StringComparer.Ordinal).ToArray();
        var cols = data.Cells.Select(c => c.Column).Distinct(StringComparer.Ordinal).ToArray();

        Series = new ISeries[]
        {
            new HeatSeries<WeightedPoint>
            {
                // Each cell is placed at the index of its column and row in the first-appearance
                // lists. Cells (r1,c1), (r2,c2), (r1,c2) give rows [r1,r2] and cols [c1,c2], so
                // the third cell sits at x=1, y=0.
                Values = data.Cells.Select(c => new WeightedPoint(
                    Array.IndexOf(cols, c.Column),
                    Array.IndexOf(rows, c.Row),
                    c.Value)).ToArray(),
                PointPadding = new LiveChartsCore.Drawing.Padding(0)
            }
        };
        XAxes = new ICartesianAxis[] { new Axis { Labels = cols, Name = data.XAxisLabel } };
        YAxes = new ICartesianAxis[] { new Axis { Labels = rows, Name = data.YAxisLabel } };
    }

    private void BuildScatter(string json)
    {
        var data = JsonSerializer.Deserialize<ScatterChartData>(json);
        if (data is null) return;

        Series = new ISeries[]
        {
            new ScatterSeries<ObservablePoint>
            {
                Values = data.Points.Select(p => new ObservablePoint(p.X, p.Y)).ToArray(),
                Fill = new SolidColorPaint(Palette[0].WithAlpha(180))
            }
        };
        XAxes = new ICartesianAxis[] { new Axis { Name = data.XAxisLabel } };
        YAxes = new ICartesianAxis[] { new Axis { Name = data.YAxisLabel } };
    }

    private void BuildTable(string json)
    {
        var data = JsonSerializer.Deserialize<TableChartData>(json);
        if (data is null) return;

        // A table sets only the text; Series stays empty, matching IsCartesianChart being false.
        FormattedTable = FormatTable(data);
    }

    /// <summary>
    /// The header count fixes the column count. Row cells beyond it are ignored and short rows are
    /// filled with empty cells.
    /// </summary>
    private static string FormatTable(TableChartData data)
    {
        // With no headers the result is an empty string, even if there are rows.
        if (data.Headers.Count == 0) return string.Empty;

        var widths = new int[data.Headers.Count];
        for (var c = 0; c < data.Headers.Count; c++)
        {
            // A column is as wide as its longest header or cell, then capped at 24.
            widths[c] = data.Headers[c].Length;
            foreach (var row in data.Rows)
            {
                if (c < row.Count)
                    widths[c] = Math.Max(widths[c], row[c].Length);
            }
            // Cap the column width so one enormous value doesn't make the whole chart unreadable.
            widths[c] = Math.Min(widths[c], 24);
        }

        var sb = new StringBuilder();
        for (var c = 0; c < data.Headers.Count; c++)
        {
            if (c > 0) sb.Append("  ");
            // Headers are padded but never truncated, so a header over 24 characters keeps its
            // full length.
            sb.Append(data.Headers[c].PadRight(widths[c]));
        }
        sb.AppendLine();

        for (var c = 0; c < data.Headers.Count; c++)
        {
            if (c > 0) sb.Append("  ");
            sb.Append(new string('-', widths[c]));
        }
        sb.AppendLine();

        foreach (var row in data.Rows)
        {
            for (var c = 0; c < data.Headers.Count; c++)
            {
                if (c > 0) sb.Append("  ");
                var cell = c < row.Count ? row[c] : string.Empty;
                // An over-long cell is cut to width minus one characters plus an ellipsis. A
                // 30-character value in a 24-wide column becomes 23 characters and "…", exactly
                // 24.
                if (cell.Length > widths[c])
                    cell = cell[..(widths[c] - 1)] + "…";
                sb.Append(cell.PadRight(widths[c]));
            }
            sb.AppendLine();
        }

        // TrimEnd removes the last line break and the last row's trailing padding.
        return sb.ToString().TrimEnd();
    }
}
