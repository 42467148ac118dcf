using System.Text.Json;
using Garneno.Core.Models;
using SkiaSharp;

namespace Garneno.Export;

/// <summary>
/// Draws a <see cref="ChartSpec"/> to a PNG of <paramref name="width"/> x <paramref name="height"/>
/// pixels with SkiaSharp: a title, a plot frame, then lines (timeline), bars (bar and stacked bar,
/// one stack per category), shaded cells (heatmap), dots (scatter) or text rows (table).
/// </summary>
public sealed class SkiaSharpChartRenderer(int width = 960, int height = 480) : IChartRenderer
{
    private const float Margin = 48;
    private static readonly SKColor[] Palette =
    [
        new(0x1F, 0x77, 0xB4), new(0xFF, 0x7F, 0x0E), new(0x2C, 0xA0, 0x2C), new(0xD6, 0x27, 0x28),
        new(0x94, 0x67, 0xBD), new(0x8C, 0x56, 0x4B), new(0xE3, 0x77, 0xC2), new(0x7F, 0x7F, 0x7F),
    ];

    public byte[] RenderToPng(ChartSpec spec)
    {
        ArgumentNullException.ThrowIfNull(spec);

        using var surface = SKSurface.Create(new SKImageInfo(width, height, SKColorType.Rgba8888, SKAlphaType.Premul));
        var canvas = surface.Canvas;
        canvas.Clear(SKColors.White);
        using var text = new SKPaint { Color = SKColors.Black, TextSize = 16, IsAntialias = true };
        canvas.DrawText(spec.Title, Margin, Margin * 0.6f, text);

        var plot = new SKRect(Margin, Margin, width - Margin / 2, height - Margin);
        using var frame = new SKPaint { Color = SKColors.Gray, Style = SKPaintStyle.Stroke, StrokeWidth = 1 };
        canvas.DrawRect(plot, frame);
        text.TextSize = 11;

        switch (spec.Kind)
        {
            case ChartKind.Timeline:
                var timeline = JsonSerializer.Deserialize<TimelineChartData>(spec.DataPayload);
                DrawLines(canvas, plot, timeline?.Series ?? []);
                break;
            case ChartKind.Bar:
                var bars = JsonSerializer.Deserialize<BarChartData>(spec.DataPayload)?.Items ?? [];
                DrawBars(canvas, plot, text, [.. bars.Select(b => (b.Label, new[] { b.Value }))]);
                break;
            case ChartKind.StackedBar:
                var segments = JsonSerializer.Deserialize<StackedBarChartData>(spec.DataPayload)?.Segments ?? [];
                DrawBars(canvas, plot, text, [.. segments.GroupBy(s => s.Category)
                    .Select(g => (g.Key, g.Select(s => (double)s.Value).ToArray()))]);
                break;
            case ChartKind.Heatmap:
                DrawHeatmap(canvas, plot, JsonSerializer.Deserialize<HeatmapChartData>(spec.DataPayload)?.Cells ?? []);
                break;
            case ChartKind.Scatter:
                DrawScatter(canvas, plot, JsonSerializer.Deserialize<ScatterChartData>(spec.DataPayload)?.Points ?? []);
                break;
            case ChartKind.Table:
                var table = JsonSerializer.Deserialize<TableChartData>(spec.DataPayload);
                var y = plot.Top + 16;
                foreach (var row in table is null ? [] : new[] { table.Headers }.Concat(table.Rows))
                {
                    if (y > plot.Bottom) break;
                    canvas.DrawText(string.Join("   ", row), plot.Left + 6, y, text);
                    y += 16;
                }

                break;
        }

        using var image = surface.Snapshot();
        using var png = image.Encode(SKEncodedImageFormat.Png, 100);
        return png.ToArray();
    }

    private static void DrawLines(SKCanvas canvas, SKRect plot, IReadOnlyList<TimelineSeries> series)
    {
        var max = Math.Max(1, series.SelectMany(s => s.Points).Select(p => p.Count).DefaultIfEmpty(0).Max());
        for (var index = 0; index < series.Count; index++)
        {
            var points = series[index].Points;
            using var paint = new SKPaint { Color = Palette[index % Palette.Length], Style = SKPaintStyle.Stroke, StrokeWidth = 2, IsAntialias = true };
            using var path = new SKPath();
            for (var i = 0; i < points.Count; i++)
            {
                var x = plot.Left + plot.Width * (points.Count == 1 ? 0.5f : i / (float)(points.Count - 1));
                var y = plot.Bottom - plot.Height * (points[i].Count / (float)max);
                if (i == 0) path.MoveTo(x, y); else path.LineTo(x, y);
            }

            canvas.DrawPath(path, paint);
        }
    }

    private static void DrawBars(SKCanvas canvas, SKRect plot, SKPaint text, IReadOnlyList<(string Label, double[] Values)> bars)
    {
        if (bars.Count == 0) return;
        var max = Math.Max(1e-9, bars.Max(b => b.Values.Where(v => v > 0).Sum()));
        var slot = plot.Width / bars.Count;
        for (var i = 0; i < bars.Count; i++)
        {
            var bottom = plot.Bottom;
            for (var part = 0; part < bars[i].Values.Length; part++)
            {
                var barHeight = (float)(plot.Height * Math.Max(0, bars[i].Values[part]) / max);
                using var fill = new SKPaint { Color = Palette[part % Palette.Length], Style = SKPaintStyle.Fill };
                canvas.DrawRect(new SKRect(plot.Left + slot * i + slot * 0.15f, bottom - barHeight, plot.Left + slot * (i + 0.85f), bottom), fill);
                bottom -= barHeight;
            }

            canvas.DrawText(bars[i].Label, plot.Left + slot * i + 2, plot.Bottom + 14, text);
        }
    }

    private static void DrawHeatmap(SKCanvas canvas, SKRect plot, IReadOnlyList<HeatmapCell> cells)
    {
        var rows = cells.Select(c => c.Row).Distinct().ToList();
        var columns = cells.Select(c => c.Column).Distinct().ToList();
        if (rows.Count == 0) return;
        var max = Math.Max(1e-9, cells.Max(c => c.Value));
        float cellWidth = plot.Width / columns.Count, cellHeight = plot.Height / rows.Count;
        foreach (var cell in cells)
        {
            var shade = (byte)(255 - 200 * Math.Clamp(cell.Value / max, 0, 1));
            using var fill = new SKPaint { Color = new SKColor(shade, shade, 255), Style = SKPaintStyle.Fill };
            var left = plot.Left + cellWidth * columns.IndexOf(cell.Column);
            var top = plot.Top + cellHeight * rows.IndexOf(cell.Row);
            canvas.DrawRect(new SKRect(left, top, left + cellWidth, top + cellHeight), fill);
        }
    }

    private static void DrawScatter(SKCanvas canvas, SKRect plot, IReadOnlyList<ScatterPoint> points)
    {
        if (points.Count == 0) return;
        double minX = points.Min(p => p.X), maxX = points.Max(p => p.X);
        double minY = points.Min(p => p.Y), maxY = points.Max(p => p.Y);
        using var dot = new SKPaint { Color = Palette[0], Style = SKPaintStyle.Fill, IsAntialias = true };
        foreach (var point in points)
        {
            var x = plot.Left + plot.Width * (float)(maxX > minX ? (point.X - minX) / (maxX - minX) : 0.5);
            var y = plot.Bottom - plot.Height * (float)(maxY > minY ? (point.Y - minY) / (maxY - minY) : 0.5);
            canvas.DrawCircle(x, y, 3, dot);
        }
    }
}
