/*
 * Writes a session report into the caller's stream as a zip archive with five UTF-8 text entries.
 * Four are indented JSON: a manifest with counts and masking summary, the sources, the selected
 * finding cards, and the issues. The fifth is the Markdown report from MarkdownExporter.Render.
 * ExportAsync checks its arguments, does all the writing synchronously inside Write, and returns
 * an already completed task. Disposing the archive at the end of Write finishes the zip, while the
 * destination stream stays open for the caller.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Garneno.Core.Models;

namespace Garneno.Export;

/// <summary>
/// <c>.garneno</c> zip bundle: manifest, sources, findings, issues, and markdown report.
/// </summary>
public sealed class GarnenoBundleExporter : IExporter
{
    /// <summary>
    /// Shared by every JSON entry: output is indented, and properties whose value is null are left
    /// out rather than written as null. A source without a time range therefore has no
    /// TimeRangeStartUtc or TimeRangeEndUtc keys.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    public string FormatToken => "garneno";
    public string FileExtension => ".garneno";

    public Task ExportAsync(SessionReport report, Stream destination, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(report);
        ArgumentNullException.ThrowIfNull(destination);
        Write(report, destination);
        return Task.CompletedTask;
    }

    private static void Write(SessionReport report, Stream destination)
    {
        // Create mode writes entries one after another, so each entry must be fully written and
        // closed before the next CreateEntry. leaveOpen stops the archive from disposing the
        // destination when it is disposed at the end of this method.
        using var zip = new System.IO.Compression.ZipArchive(destination, System.IO.Compression.ZipArchiveMode.Create, leaveOpen: true);

        // Members copied by name, such as report.SessionId, keep their C# names as JSON keys
        // because no naming policy is set. The explicitly named members are camelCase, so the
        // manifest mixes both casings.
        var manifest = JsonSerializer.Serialize(new
        {
            formatVersion = "1",
            report.SessionId,
            report.GeneratedAt,
            report.Template,
            sourceCount = report.Sources.Count,
            selectedCardCount = report.SelectedCards.Count,
            issueCount = report.Issues.Count,
            maskingSummary = report.MaskingSummary,
        }, JsonOpts);

        AddText(zip, "manifest.json", manifest);

        var sources = JsonSerializer.Serialize(
            report.Sources.Select(s => new
            {
                s.Id,
                s.DisplayName,
                s.FilePath,
                s.Format,
                s.ByteLength,
                s.LineCount,
                s.TimeRangeStartUtc,
                s.TimeRangeEndUtc,
            }),
            JsonOpts);
        AddText(zip, "sources.json", sources);

        // Only the selected cards are exported here. Severity goes through its wire name, scope
        // becomes the enum's name, and each citation is reduced to its source id and line number.
        var cards = JsonSerializer.Serialize(
            report.SelectedCards.Select(c => new
            {
                c.Id,
                c.Title,
                c.Icon,
                severity = FindingSeverityDisplay.WireName(c.Severity),
                body = c.MarkdownBody,
                scope = c.Scope.ToString(),
                citations = c.Citations.Select(r => new { sourceId = r.SourceId, lineNumber = r.LineNumber }),
                questions = c.SuggestedQuestions,
            }),
            JsonOpts);
        AddText(zip, "findings.json", cards);

        var issues = JsonSerializer.Serialize(
            report.Issues.Select(i => new
            {
                i.Title,
                whenUtc = i.WhenUtc,
                whenDisplay = i.WhenDisplay,
                source = new { id = i.Source.SourceId, line = i.Source.LineNumber },
                raw = i.RawExcerpt,
                interpretation = i.Interpretation,
                related = i.RelatedSources.Select(r => new { id = r.SourceId, line = r.LineNumber }),
            }),
            JsonOpts);
        AddText(zip, "issues.json", issues);

        // report.md comes from the same Render method as the standalone Markdown export, so the
        // two outputs match.
        AddText(zip, "report.md", MarkdownExporter.Render(report));
    }

    private static void AddText(System.IO.Compression.ZipArchive zip, string name, string content)
    {
        var entry = zip.CreateEntry(name, System.IO.Compression.CompressionLevel.Optimal);
        using var stream = entry.Open();
        // Encoding.UTF8 emits a byte order mark, so each entry begins with one. Disposing the
        // writer and then the entry stream pushes the text into the entry before the next entry is
        // created.
        using var writer = new StreamWriter(stream, Encoding.UTF8);
        writer.Write(content);
    }
}
