/*
 * Parses a restricted Markdown subset in two layers. ParseBlocks splits the text into lines and
 * classifies each one as blank, code fence, pipe table, heading, bullet or numbered item, or
 * paragraph text. ParseInlines turns each piece of text into a flat list of Inline runs. Plain
 * lines collect in a shared buffer that FlushParagraph turns into one Paragraph block when another
 * block starts, a blank line appears or the input ends. Emphasis is tracked as two toggles, so
 * runs never nest; each run records the bold and italic state in effect when it was flushed.
 */
using System.Text;

namespace Garneno.Export;

/// <summary>
/// Bounded Markdown parser used by the HTML renderer. A strict subset;
/// unsupported syntax stays visible as ordinary text.
/// </summary>
internal static class MarkdownMini
{
    internal enum BlockKind
    {
        Paragraph,
        /// <summary>
        /// Headings of any accepted depth, from 1 to 6, all map to LeadIn.
        /// </summary>
        LeadIn,
        ListItem,
        CodeBlock,
        Table
    }

    /// <summary>
    /// One run of text with uniform formatting. Code runs are built without Bold, Italic or
    /// LinkUrl.
    /// </summary>
    internal sealed record Inline(
        string Text,
        bool Bold = false,
        bool Italic = false,
        bool Code = false,
        string? LinkUrl = null);

    /// <summary>
    /// Only the properties for its Kind are set; the others keep their empty defaults rather than
    /// null.
    /// </summary>
    internal sealed class Block
    {
        public required BlockKind Kind { get; init; }
        public IReadOnlyList<IReadOnlyList<Inline>> Lines { get; init; } = Array.Empty<IReadOnlyList<Inline>>();
        public string Marker { get; init; } = string.Empty;
        public IReadOnlyList<string> CodeLines { get; init; } = Array.Empty<string>();
        public IReadOnlyList<IReadOnlyList<Inline>> HeaderCells { get; init; } = Array.Empty<IReadOnlyList<Inline>>();

        public IReadOnlyList<IReadOnlyList<IReadOnlyList<Inline>>> Rows { get; init; }
            = Array.Empty<IReadOnlyList<IReadOnlyList<Inline>>>();
    }

    internal static IReadOnlyList<Block> ParseBlocks(string markdown)
    {
        // Null, empty or whitespace-only input yields an empty block list.
        if (string.IsNullOrWhiteSpace(markdown))
        {
            return [];
        }

        // Normalize CRLF and bare CR line separators to LF before splitting.
        var lines = markdown.Replace("\r\n", "\n", StringComparison.Ordinal)
            .Replace('\r', '\n').Split('\n');
        var blocks = new List<Block>();
        var paragraphLines = new List<IReadOnlyList<Inline>>();

        // The buffer is copied to an array before it is cleared, because the same list is reused
        // for the next paragraph.
        void FlushParagraph()
        {
            if (paragraphLines.Count > 0)
            {
                blocks.Add(new Block { Kind = BlockKind.Paragraph, Lines = paragraphLines.ToArray() });
                paragraphLines.Clear();
            }
        }

        for (var index = 0; index < lines.Length; index++)
        {
            var line = lines[index];
            // Leading whitespace is dropped before classification, so indentation never creates a
            // nested list or an indented code block.
            var trimmed = line.TrimStart();
            if (trimmed.Length == 0)
            {
                FlushParagraph();
                continue;
            }

            // Fence lines are recognized by prefix alone; a fence carries no
            // inline syntax by design.
            if (trimmed.StartsWith("```", StringComparison.Ordinal))
            {
                FlushParagraph();
                var code = new List<string>();
                // Text after the opening ``` is discarded. If no closing fence follows, the code
                // block runs to the end of the input. On break, index rests on the closing fence,
                // and the loop's increment then skips it.
                index++;
                while (index < lines.Length)
                {
                    if (lines[index].TrimStart().StartsWith("```", StringComparison.Ordinal))
                    {
                        break;
                    }

                    code.Add(lines[index]);
                    index++;
                }

                blocks.Add(new Block { Kind = BlockKind.CodeBlock, CodeLines = code });
                continue;
            }

            // GFM pipe table: a header row followed by a separator row.
            if (trimmed.StartsWith('|') && index + 1 < lines.Length && IsTableSeparator(lines[index + 1]))
            {
                FlushParagraph();
                var headerCells = SplitTableRow(trimmed).Select(ParseInlines).ToArray<IReadOnlyList<Inline>>();
                var rows = new List<IReadOnlyList<IReadOnlyList<Inline>>>();
                // Skips the header and separator lines; rows continue while lines start with '|'.
                // Cell counts are not matched to the header here.
                index += 2;
                while (index < lines.Length)
                {
                    var rowText = lines[index].TrimStart();
                    if (!rowText.StartsWith('|'))
                    {
                        break;
                    }

                    rows.Add(SplitTableRow(rowText).Select(ParseInlines).ToArray<IReadOnlyList<Inline>>());
                    index++;
                }

                blocks.Add(new Block { Kind = BlockKind.Table, HeaderCells = headerCells, Rows = rows });
                // Steps back one so the loop's increment lands on the first line after the table,
                // which is then classified normally.
                index--;
                continue;
            }

            if (trimmed.StartsWith('#'))
            {
                // Depth counts the leading '#' characters. For example, "## Title" gives depth 2,
                // trimmed[2] is a space, and the text is "Title". "#Title" and seven hashes fall
                // through to later checks.
                var depth = trimmed.Length - trimmed.TrimStart('#').Length;
                if (depth <= 6 && trimmed.Length > depth && trimmed[depth] == ' ')
                {
                    FlushParagraph();
                    blocks.Add(new Block
                    {
                        Kind = BlockKind.LeadIn,
                        Lines = [ParseInlines(trimmed[(depth + 1)..].Trim())]
                    });
                    continue;
                }
            }

            if (trimmed.StartsWith("- ", StringComparison.Ordinal) || trimmed.StartsWith("* ", StringComparison.Ordinal))
            {
                // A bare "- " is only two characters long, so it falls through to the later checks
                // and ends as paragraph text.
                if (trimmed.Length > 2)
                {
                    FlushParagraph();
                    blocks.Add(new Block
                    {
                        Kind = BlockKind.ListItem,
                        Marker = "• ",
                        Lines = [ParseInlines(trimmed[2..].Trim())]
                    });
                    continue;
                }
            }

            // Ordered list item: one to three digits, "." or ")", one
            // space, then the item text.
            if (TryParseNumberedItem(trimmed, out var marker, out var itemText))
            {
                FlushParagraph();
                blocks.Add(new Block
                {
                    Kind = BlockKind.ListItem,
                    Marker = marker,
                    Lines = [ParseInlines(itemText)]
                });
                continue;
            }

            // Trailing spaces are trimmed. Each line keeps its own run list, and the renderer
            // joins them with <br>.
            paragraphLines.Add(ParseInlines(trimmed.TrimEnd()));
        }

        FlushParagraph();
        return blocks;
    }

    private static bool TryParseNumberedItem(string trimmed, out string marker, out string itemText)
    {
        marker = string.Empty;
        itemText = string.Empty;
        int digits = 0;
        while (digits < trimmed.Length && char.IsAsciiDigit(trimmed[digits]))
        {
            digits++;
        }

        // Example: "12) Buy" gives 2 digits, then ')' then a space, so the marker is "12. " and
        // the item text is "Buy". "1234. x" and "3.x" are rejected.
        if (digits > 3 || digits == 0 || digits + 1 >= trimmed.Length)
        {
            return false;
        }

        if ((trimmed[digits] != '.' && trimmed[digits] != ')') || trimmed[digits + 1] != ' ')
        {
            return false;
        }

        // Both '.' and ')' are normalized to a "." marker.
        marker = trimmed[..digits] + ". ";
        itemText = trimmed[(digits + 2)..].Trim();
        // An item with no text after the marker, such as "1. ", is rejected and becomes paragraph
        // text.
        return itemText.Length > 0;
    }

    /// <summary>
    /// A separator row may contain only '-', ' ', ':' and '|' and must have at least one dash. For
    /// example, "|---|:-:|" passes and "| |" fails. Its column count is not compared with the
    /// header.
    /// </summary>
    private static bool IsTableSeparator(string line)
    {
        var trimmed = line.Trim();
        if (!trimmed.StartsWith('|'))
        {
            return false;
        }

        var hasDash = false;
        foreach (var character in trimmed)
        {
            if (character == '-')
            {
                hasDash = true;
                continue;
            }

            if (character is not (' ' or ':' or '|'))
            {
                return false;
            }
        }

        return hasDash;
    }

    /// <summary>
    /// At most one outer pipe is removed from each end, and "\|" becomes a literal pipe inside a
    /// cell. For example, "| a | b\|c |" splits into "a" and "b|c", and "|" alone yields one empty
    /// cell.
    /// </summary>
    private static List<string> SplitTableRow(string row)
    {
        var text = row.Trim();
        if (text.StartsWith('|'))
        {
            text = text[1..];
        }

        if (text.EndsWith('|'))
        {
            text = text[..^1];
        }

        var cells = new List<string>();
        var current = new StringBuilder();
        for (var index = 0; index < text.Length; index++)
        {
            if (text[index] == '\\' && index + 1 < text.Length && text[index + 1] == '|')
            {
                current.Append('|');
                index++;
            }
            else if (text[index] == '|')
            {
                cells.Add(current.ToString().Trim());
                current.Clear();
            }
            else
            {
                current.Append(text[index]);
            }
        }

        cells.Add(current.ToString().Trim());
        return cells;
    }

    /// <summary>
    /// Reads the text once from left to right. Code spans and links are checked before emphasis, so
    /// their contents are never parsed for '*' or '_'.
    /// </summary>
    internal static IReadOnlyList<Inline> ParseInlines(string text)
    {
        var runs = new List<Inline>();
        if (string.IsNullOrEmpty(text))
        {
            return runs;
        }

        var literal = new StringBuilder();
        var bold = false;
        var italic = false;

        void FlushLiteral()
        {
            if (literal.Length > 0)
            {
                runs.Add(new Inline(literal.ToString(), Bold: bold, Italic: italic));
                literal.Clear();
            }
        }

        for (var index = 0; index < text.Length; index++)
        {
            var c = text[index];

            // Code spans swallow everything until the closing backtick.
            if (c == '`')
            {
                int close = text.IndexOf('`', index + 1);
                // IndexOf returns -1 when no closing backtick exists, so an unmatched backtick
                // falls through and stays literal text.
                if (close > index)
                {
                    FlushLiteral();
                    runs.Add(new Inline(text[(index + 1)..close], Code: true));
                    index = close;
                    continue;
                }
            }

            // Inline link: [text](url)
            if (c == '[')
            {
                int closeBracket = text.IndexOf(']', index + 1);
                // A link needs "](" right after the closing bracket and a later ')'. The URL runs
                // to the first ')' after it, and the link text keeps the current emphasis.
                if (closeBracket > index && closeBracket + 1 < text.Length && text[closeBracket + 1] == '(')
                {
                    int closeParen = text.IndexOf(')', closeBracket + 2);
                    if (closeParen > closeBracket)
                    {
                        FlushLiteral();
                        runs.Add(new Inline(
                            text[(index + 1)..closeBracket],
                            Bold: bold,
                            Italic: italic,
                            LinkUrl: text[(closeBracket + 2)..closeParen]));
                        index = closeParen;
                        continue;
                    }
                }
            }

            if (c == '*' && index + 1 < text.Length && text[index + 1] == '*')
            {
                // "**" opens bold only when the next character is not a space and another "**"
                // follows. It closes bold only when the preceding character is not a space.
                // Otherwise both stars stay literal. For example, "a **b** c" gives the runs "a ",
                // bold "b" and " c".
                if ((bold && index > 0 && text[index - 1] != ' ')
                    || (!bold && index + 2 < text.Length && text[index + 2] != ' '
                        && text.IndexOf("**", index + 2, StringComparison.Ordinal) >= 0))
                {
                    FlushLiteral();
                    bold = !bold;
                }
                else
                {
                    literal.Append("**");
                }

                // Together with the loop increment, this steps past both stars.
                index += 1;
                continue;
            }

            // A single '*' or '_' toggles italic. It opens after a non-alphanumeric character or
            // at the start, with a non-space next and the same character appearing later. It
            // closes after a non-space when the next character is not alphanumeric or the text
            // ends. So "snake_case" stays literal, and either character closes italic whichever
            // one opened it.
            if ((c == '*' || c == '_')
                && ((italic && index > 0 && text[index - 1] != ' '
                        && (index + 1 >= text.Length || !char.IsLetterOrDigit(text[index + 1])))
                    || (!italic && (index == 0 || !char.IsLetterOrDigit(text[index - 1]))
                        && index + 1 < text.Length && text[index + 1] != ' '
                        && text.IndexOf(c, index + 1) >= 0)))
            {
                FlushLiteral();
                italic = !italic;
                continue;
            }

            literal.Append(c);
        }

        // Flushes trailing text using the bold and italic state left at the end of the input.
        FlushLiteral();
        return runs;
    }
}
