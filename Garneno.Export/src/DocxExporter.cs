using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Garneno.Core.Models;

namespace Garneno.Export;

/// <summary>
/// Exports a <see cref="SessionReport"/> as a Word document. The sections and their wording are
/// the Markdown report's (<see cref="MarkdownExporter.Render"/>), laid out line by line: headings
/// become bold, larger paragraphs, fenced blocks a monospace run, and inline bold, italic and
/// code spans (<see cref="MarkdownMini.ParseInlines"/>) keep their emphasis.
/// </summary>
public sealed class DocxExporter : IExporter
{
    private const string MonospaceFont = "Consolas";

    /// <summary>Heading font sizes in half-points, for #, ##, ### and deeper.</summary>
    private static readonly string[] HeadingSizes = ["36", "30", "26", "24"];

    public string FormatToken => "docx";

    public string FileExtension => ".docx";

    public async Task ExportAsync(SessionReport report, Stream destination, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(report);
        ArgumentNullException.ThrowIfNull(destination);

        // The package is written to memory first: the zip writer needs a seekable stream.
        using var buffer = new MemoryStream();
        using (var document = WordprocessingDocument.Create(buffer, WordprocessingDocumentType.Document))
        {
            var body = new Body();
            // Backtick count of the open fence; 0 outside a fenced block.
            var fence = 0;
            foreach (var rawLine in MarkdownExporter.Render(report).Split('\n'))
            {
                var line = rawLine.TrimEnd('\r');
                // A fence is closed only by a line of nothing but at least as many backticks, so
                // an excerpt line starting with ``` stays inside a longer fence.
                var run = line.Length - line.TrimStart('`').Length;
                if (run >= 3 && (fence == 0 || (run >= fence && line.TrimEnd().Length == run)))
                {
                    fence = fence == 0 ? run : 0;
                    continue;
                }

                var inCode = fence > 0;

                // The Markdown's HTML anchors and rules carry nothing a Word reader sees.
                if (!inCode && (line.StartsWith("<a id=", StringComparison.Ordinal) || line == "---"))
                {
                    continue;
                }

                body.Append(inCode ? CodeParagraph(line) : TextParagraph(line.TrimEnd()));
            }

            document.AddMainDocumentPart().Document = new Document(body);
        }

        buffer.Position = 0;
        await buffer.CopyToAsync(destination, ct).ConfigureAwait(false);
        await destination.FlushAsync(ct).ConfigureAwait(false);
    }

    private static Paragraph CodeParagraph(string line) =>
        new(new Run(
            new RunProperties(new RunFonts { Ascii = MonospaceFont, HighAnsi = MonospaceFont }),
            new Text(line) { Space = SpaceProcessingModeValues.Preserve }));

    private static Paragraph TextParagraph(string line)
    {
        var level = line.TakeWhile(c => c == '#').Count();
        if (level > 0 && line.Length > level && line[level] == ' ')
        {
            return new Paragraph(new Run(
                new RunProperties(new Bold(), new FontSize { Val = HeadingSizes[Math.Min(level, HeadingSizes.Length) - 1] }),
                new Text(line[(level + 1)..]) { Space = SpaceProcessingModeValues.Preserve }));
        }

        var paragraph = new Paragraph();
        foreach (var inline in MarkdownMini.ParseInlines(line))
        {
            var properties = new RunProperties();
            // Schema order: fonts, then bold, then italic.
            if (inline.Code) properties.Append(new RunFonts { Ascii = MonospaceFont, HighAnsi = MonospaceFont });
            if (inline.Bold) properties.Append(new Bold());
            if (inline.Italic) properties.Append(new Italic());
            // In-document anchors (citations to the evidence appendix) have no target in Word.
            var text = inline.LinkUrl is null || inline.LinkUrl.StartsWith('#') ? inline.Text : $"{inline.Text} ({inline.LinkUrl})";
            paragraph.Append(new Run(properties, new Text(text) { Space = SpaceProcessingModeValues.Preserve }));
        }

        return paragraph;
    }
}
