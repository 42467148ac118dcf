using System.Globalization;
using System.Text;
using CsvHelper;
using CsvHelper.Configuration;
using Garneno.Core.Models;

namespace Garneno.Export;

/// <summary>
/// Writes a <c>SessionReport</c> as an intentional CSV table. Columns mirror
/// what an analyst wants to pivot on in a spreadsheet: the title, the UTC and
/// display timestamps, the source the issue was extracted from, its line
/// number, the raw excerpt, the interpretation string, and a semicolon-
/// separated list of related source references.
/// </summary>
public sealed class CsvExporter : IExporter
{
    public string FormatToken => "csv";

    public string FileExtension => ".csv";

    public async Task ExportAsync(SessionReport report, Stream destination, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(report);
        ArgumentNullException.ThrowIfNull(destination);

        // Invariant culture keeps the delimiter and number formatting independent of the machine
        // locale.
        var configuration = new CsvConfiguration(CultureInfo.InvariantCulture)
        {
            NewLine = "\r\n",
        };

        // leaveOpen keeps the caller's stream usable after this writer is disposed.
        await using var writer = new StreamWriter(destination, Encoding.UTF8, leaveOpen: true);
        await using var csv = new CsvWriter(writer, configuration);

        // Header row uses the record shape the rows below mirror.
        csv.WriteHeader<IssueRow>();
        await csv.NextRecordAsync().ConfigureAwait(false);

        foreach (var issue in report.Issues)
        {
            // The first source with a matching id wins. An id absent from report.Sources falls
            // back to its "D"-format GUID.
            var sourceName = report.Sources
                .FirstOrDefault(s => s.Id == issue.Source.SourceId)?.DisplayName
                ?? issue.Source.SourceId.ToString("D");

            var related = string.Join("; ",
                issue.RelatedSources.Select(r =>
                {
                    var rName = report.Sources
                        .FirstOrDefault(s => s.Id == r.SourceId)?.DisplayName
                        ?? r.SourceId.ToString("D");
                    // Each entry reads like "app.log:L42", and entries are joined with "; ".
                    return $"{rName}:L{r.LineNumber.ToString(CultureInfo.InvariantCulture)}";
                }));

            var row = new IssueRow(
                Title: issue.Title,
                WhenUtcIso: issue.WhenUtc.ToString("O", CultureInfo.InvariantCulture),
                WhenDisplay: issue.WhenDisplay,
                SourceName: sourceName,
                LineNumber: issue.Source.LineNumber,
                RawExcerpt: issue.RawExcerpt,
                Interpretation: issue.Interpretation,
                RelatedSources: related);

            csv.WriteRecord(row);
            await csv.NextRecordAsync().ConfigureAwait(false);
        }

        // Pushes buffered text into destination so it is complete before the caller reads it.
        await writer.FlushAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Property order here sets the column order of both the header and every row.
    /// </summary>
    private sealed record IssueRow(
        string Title,
        string WhenUtcIso,
        string WhenDisplay,
        string SourceName,
        long LineNumber,
        string RawExcerpt,
        string Interpretation,
        string RelatedSources);
}
