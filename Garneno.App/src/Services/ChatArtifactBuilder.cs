/*
 * Turns a chat artifact request into in-memory bytes. Report and CSV requests are exported by the
 * export service from a freshly built session report, and chart requests are rendered to PNG by
 * the chart renderer. BuildAsync picks the path from the spec's kind. Both paths name their file
 * through MakeFileName, which turns a title into a slug and adds the current local date from the
 * same TimeProvider that stamps the report.
 */
using System.Globalization;
using Garneno.Core.Audit;
using Garneno.Core.Models;
using Garneno.Export;

namespace Garneno.App.Services;

/// <summary>
/// Built bytes for a validated chat artifact request.
/// </summary>
public sealed record BuiltArtifact(string Title, string FileName, byte[] Data);

/// <summary>
/// Builds in-memory chat artifacts through the existing report/chart renderers.
/// This service never opens a save dialog or launches a viewer; callers own IO and platform actions.
/// </summary>
public sealed class ChatArtifactBuilder
{
    private readonly IExportService _exportService;
    private readonly IChartRenderer _chartRenderer;
    private readonly TimeProvider _timeProvider;
    private readonly IAuditLog _auditLog;

    /// <param name="auditLog">Usage source: when present, every built report carries the audit
    /// log's usage through <see cref="ReportUsageAggregator"/>. Optional — default is
    /// <see cref="NoOpAuditLog"/>.</param>
    public ChatArtifactBuilder(IExportService exportService, IChartRenderer chartRenderer, TimeProvider timeProvider, IAuditLog? auditLog = null)
    {
        _exportService = exportService ?? throw new ArgumentNullException(nameof(exportService));
        _chartRenderer = chartRenderer ?? throw new ArgumentNullException(nameof(chartRenderer));
        _timeProvider = timeProvider ?? throw new ArgumentNullException(nameof(timeProvider));
        // With no log given, the no-op log stands in, so BuildExportAsync can aggregate usage
        // without a null check.
        _auditLog = auditLog ?? NoOpAuditLog.Instance;
    }

    /// <summary>
    /// Returns null for an unrecognized kind or for a chart request that matches no chart. Report
    /// and CSV requests always yield an artifact unless the export throws.
    /// </summary>
    public async Task<BuiltArtifact?> BuildAsync(
        ArtifactSpec spec,
        IReadOnlyList<FindingCard> findings,
        IReadOnlyList<LogSource> sources,
        IReadOnlyList<ChartSpec> charts,
        ReportMaskingPolicy maskingPolicy,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(spec);
        ArgumentNullException.ThrowIfNull(findings);
        ArgumentNullException.ThrowIfNull(sources);
        ArgumentNullException.ThrowIfNull(charts);

        // Reports accept only html, docx or markdown, while CSV ignores spec.Format and always
        // exports with the "csv" format.
        return spec.Kind switch
        {
            ArtifactKind.Report => await BuildExportAsync(spec, NormalizeReportFormat(spec.Format), findings, sources, maskingPolicy, cancellationToken).ConfigureAwait(false),
            ArtifactKind.Chart => BuildChartPng(spec, charts),
            ArtifactKind.Csv => await BuildExportAsync(spec, "csv", findings, sources, maskingPolicy, cancellationToken).ConfigureAwait(false),
            _ => null,
        };
    }

    private BuiltArtifact? BuildChartPng(
        ArtifactSpec spec,
        IReadOnlyList<ChartSpec> charts)
    {
        var chart = SelectChart(charts, spec.ChartTitle);
        if (chart is null)
        {
            return null;
        }

        var bytes = _chartRenderer.RenderToPng(chart);
        return new BuiltArtifact(spec.Title, MakeFileName(chart.Title, ".png"), bytes);
    }

    private async Task<BuiltArtifact> BuildExportAsync(
        ArtifactSpec spec,
        string format,
        IReadOnlyList<FindingCard> findings,
        IReadOnlyList<LogSource> sources,
        ReportMaskingPolicy maskingPolicy,
        CancellationToken cancellationToken)
    {
        // A null extension from the export service falls back to ".txt", so every exported file
        // name still ends in an extension.
        var extension = _exportService.GetFileExtension(format) ?? ".txt";
        // Every call builds a new session report with a new id, the current local time and an
        // empty issue list; only sources, findings and usage come from the caller.
        var session = new SessionReport(
            Guid.NewGuid(),
            _timeProvider.GetLocalNow(),
            "generic",
            sources,
            findings,
            Array.Empty<ReportedIssue>(),
            Array.Empty<string>())
        {
            // LLM usage footer aggregated from the audit log.
            Usage = await ReportUsageAggregator.FromAuditLogAsync(_auditLog, cancellationToken).ConfigureAwait(false),
        };

        // The bytes are copied out with ToArray only after ExportAsync has finished writing the
        // whole report.
        await using var stream = new MemoryStream();
        await _exportService.ExportAsync(format, session, stream, maskingPolicy, cancellationToken).ConfigureAwait(false);
        return new BuiltArtifact(spec.Title, MakeFileName(spec.Title, extension), stream.ToArray());
    }

    private static ChartSpec? SelectChart(IReadOnlyList<ChartSpec> charts, string? chartTitle)
    {
        if (charts.Count == 0)
        {
            return null;
        }

        if (chartTitle is not null)
        {
            // Scans from newest to oldest, so when several titles contain the search text the
            // later chart wins. For example, "fail" matches both "Job failures" and "Failures by
            // day", and the second is picked. An empty search text matches every title, so it
            // picks the last chart.
            for (int i = charts.Count - 1; i >= 0; i--)
            {
                if (charts[i].Title.Contains(chartTitle, StringComparison.OrdinalIgnoreCase))
                {
                    return charts[i];
                }
            }

            // A title that matches nothing gives null rather than falling back to the latest
            // chart.
            return null;
        }

        // With no title requested, the most recent chart is used.
        return charts[^1];
    }

    /// <summary>
    /// Input is trimmed and lowercased first, so " HTML " gives "html", while null, "pdf" or "md"
    /// all give "markdown".
    /// </summary>
    private static string NormalizeReportFormat(string? format) => format?.Trim().ToLowerInvariant() switch
    {
        "html" => "html",
        "docx" => "docx",
        _ => "markdown",
    };

    private string MakeFileName(string baseName, string extension)
    {
        // Each input character adds at most one output character, so a buffer the length of the
        // untrimmed name cannot overflow.
        var chars = new char[baseName.Length];
        var count = 0;
        var lastDash = false;
        foreach (var ch in baseName.Trim().ToLowerInvariant())
        {
            if (char.IsLetterOrDigit(ch))
            {
                chars[count] = ch;
                count++;
                lastDash = false;
            }
            else if (!lastDash)
            {
                // Runs of non-alphanumerics collapse to one dash: "Job -- Failures!" becomes
                // "job-failures-" before the trim.
                chars[count] = '-';
                count++;
                lastDash = true;
            }
        }

        var slug = new string(chars, 0, count).Trim('-');
        if (slug.Length == 0)
        {
            // A name with no letters or digits, such as "!!!", reduces to "-", then to an empty
            // string after the trim, then to "artifact".
            slug = "artifact";
        }
        else if (slug.Length > 48)
        {
            // The trim is repeated after the cut so that a dash landing at position 48 does not
            // end the slug.
            slug = slug[..48].Trim('-');
        }

        // Example: "Job Failures" on 2024-05-01 with ".csv" ->
        // "garneno-job-failures-2024-05-01.csv".
        return string.Create(CultureInfo.InvariantCulture, $"garneno-{slug}-{_timeProvider.GetLocalNow():yyyy-MM-dd}{extension}");
    }
}
