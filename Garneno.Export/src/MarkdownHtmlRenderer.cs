/*
 * Turns Markdown text into an HTML fragment by getting blocks or inline runs from MarkdownMini and
 * writing matching tags into a StringBuilder. RenderBlocks walks the block list once and folds
 * adjacent list items of the same kind into one list element. AppendRuns writes each inline run
 * with its emphasis, code and link tags, and AppendTable lays out header and body cells. Source
 * text reaches the output through H, which encodes it. If anything throws other than stack
 * overflow or out-of-memory, both entry points return the whole input as encoded text.
 */
using System.Net;
using System.Text;

namespace Garneno.Export;

/// <summary>
/// Renders the bounded Markdown subset parsed by <see cref="MarkdownMini"/>
/// to HTML for the reports GUI.
/// </summary>
internal static class MarkdownHtmlRenderer
{
    internal static string RenderBlocks(string markdown)
    {
        try
        {
            var html = new StringBuilder();

            var blocks = MarkdownMini.ParseBlocks(markdown);
            // The ListItem case also advances i, so the inner list loop and this loop share one
            // position in the block list.
            for (var i = 0; i < blocks.Count; i++)
            {
                var block = blocks[i];
                switch (block.Kind)
                {
                    case MarkdownMini.BlockKind.LeadIn:
                        html.Append("<p class=\"lead-in\"><strong>");
                        AppendRuns(html, block.Lines[0]);
                        html.Append("</strong></p>\n");
                        break;

                    case MarkdownMini.BlockKind.ListItem:
                    {
                        // ParseBlocks gives bullet items the marker "• " and numbered items a
                        // marker such as "12. ", so a leading digit marks an ordered list.
                        var ordered = block.Marker.Length > 0 && char.IsAsciiDigit(block.Marker[0]);
                        html.Append(ordered ? "<ol>" : "<ul>");
                        while (true)
                        {
                            var item = blocks[i];
                            html.Append("<li>");
                            AppendRuns(html, item.Lines[0]);
                            html.Append("</li>");

                            // Following items join this list only while they keep the same ordered
                            // or unordered kind. For example, "- a", "- b", "1. c" gives a
                            // two-item ul followed by a new ol. Marker[0] relies on ListItem
                            // markers being non-empty, which holds for both markers ParseBlocks
                            // builds.
                            if (i + 1 < blocks.Count
                                && blocks[i + 1].Kind == MarkdownMini.BlockKind.ListItem
                                && char.IsAsciiDigit(blocks[i + 1].Marker[0]) == ordered)
                            {
                                // Moving i onto the consumed item makes the outer loop resume
                                // after the last item of this list.
                                i++;
                            }
                            else
                            {
                                break;
                            }
                        }

                        html.Append(ordered ? "</ol>\n" : "</ul>\n");
                        break;
                    }

                    case MarkdownMini.BlockKind.CodeBlock:
                        html.Append("<pre class=\"codeblock\">");
                        // Code lines are joined with single newlines and no trailing newline, and
                        // are encoded without any inline parsing.
                        for (var line = 0; line < block.CodeLines.Count; line++)
                        {
                            if (line > 0)
                            {
                                html.Append('\n');
                            }

                            html.Append(H(block.CodeLines[line]));
                        }

                        html.Append("</pre>\n");
                        break;

                    case MarkdownMini.BlockKind.Table:
                        AppendTable(html, block);
                        break;

                    // Paragraphs keep their source line breaks as <br> between the separately
                    // parsed lines.
                    default:
                        html.Append("<p>");
                        for (var line = 0; line < block.Lines.Count; line++)
                        {
                            if (line > 0)
                            {
                                html.Append("<br>");
                            }

                            AppendRuns(html, block.Lines[line]);
                        }

                        html.Append("</p>\n");
                        break;
                }
            }

            return html.ToString();
        }
        catch (Exception ex) when (ex is not (StackOverflowException or OutOfMemoryException))
        {
            // Markdown is best-effort display text: on failure it simply
            // loses its markup.
            var plain = new StringBuilder();
            // Fallback output is the raw input in one paragraph, with all markup characters left
            // visible but encoded.
            plain.Append("<p>");
            plain.Append(H(markdown));
            plain.Append("</p>\n");
            return plain.ToString();
        }
    }

    /// <summary>
    /// Renders a single-line note as escaped HTML with inline emphasis,
    /// code and links and no block handling.
    /// </summary>
    internal static string RenderInline(string text)
    {
        try
        {
            var html = new StringBuilder();
            // A null note is treated as empty and yields an empty string.
            AppendRuns(html, MarkdownMini.ParseInlines(text ?? string.Empty));
            return html.ToString();
        }
        catch (Exception ex) when (ex is not (StackOverflowException or OutOfMemoryException))
        {
            // H maps null to empty, so the fallback still returns a string.
            return H(text);
        }
    }

    private static void AppendTable(StringBuilder sb, MarkdownMini.Block block)
    {
        sb.Append("<table><thead><tr>");
        foreach (var header in block.HeaderCells)
        {
            sb.Append("<th>");
            AppendRuns(sb, header);
            sb.Append("</th>");
        }

        sb.Append("</tr></thead><tbody>");
        foreach (var row in block.Rows)
        {
            sb.Append("<tr>");
            // The header count fixes the cells per row. Extra cells in a row are dropped and
            // missing ones are emitted empty; for example, with 3 headers, a 2-cell row gets an
            // empty third td.
            for (var i = 0; i < block.HeaderCells.Count; i++)
            {
                sb.Append("<td>");
                if (i < row.Count)
                {
                    AppendRuns(sb, row[i]);
                }

                sb.Append("</td>");
            }

            sb.Append("</tr>");
        }

        sb.Append("</tbody></table>\n");
    }

    private static void AppendRuns(StringBuilder sb, IReadOnlyList<MarkdownMini.Inline> inlines)
    {
        foreach (var inline in inlines)
        {
            // Code runs are written bare, without the bold, italic or link handling below.
            if (inline.Code)
            {
                sb.Append("<code>").Append(H(inline.Text)).Append("</code>");
                continue;
            }

            // Tags open as strong then em and close in reverse order, so the nesting stays well
            // formed.
            if (inline.Bold)
            {
                sb.Append("<strong>");
            }

            if (inline.Italic)
            {
                sb.Append("<em>");
            }

            var link = inline.LinkUrl;
            if (link is { Length: > 0 })
            {
                // Only http and https URLs become anchors. Any other URL is shown as text followed
                // by the encoded URL in parentheses.
                if (link.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                    || link.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                {
                    sb.Append("<a href=\"").Append(H(link)).Append("\">")
                        .Append(H(inline.Text)).Append("</a>");
                }
                else
                {
                    // Never emit clickable non-web schemes.
                    sb.Append(H(inline.Text)).Append(" (").Append(H(link)).Append(')');
                }
            }
            else
            {
                sb.Append(H(inline.Text));
            }

            if (inline.Italic)
            {
                sb.Append("</em>");
            }

            if (inline.Bold)
            {
                sb.Append("</strong>");
            }
        }
    }

    /// <summary>
    /// All text goes through ControlCharScrub.Strip before HTML encoding, and null becomes an empty
    /// string.
    /// </summary>
    private static string H(string value)
        => WebUtility.HtmlEncode(ControlCharScrub.Strip(value ?? string.Empty));
}
