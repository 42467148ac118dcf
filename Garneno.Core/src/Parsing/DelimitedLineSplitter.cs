namespace Garneno.Core.Parsing;

using System.Text;

/// <summary>
/// Quote-aware single-character delimiter splitting for one record line. Handles
/// standard RFC 4180 double-quoted fields (a literal quote inside a quoted field
/// doubles: <c>""</c>), so a value containing the delimiter itself, or a quote,
/// splits correctly instead of producing a false positive column boundary. Shared
/// helper for delimited-log parser families.
/// </summary>
internal static class DelimitedLineSplitter
{
    public static string[] Split(string line, char delimiter)
    {
        ArgumentNullException.ThrowIfNull(line);
        if (line.Length == 0)
        {
            // An empty line yields one empty column, matching a line with no delimiter.
            return [string.Empty];
        }

        var columns = new List<string>();
        var current = new StringBuilder();
        bool inQuotes = false;

        for (int i = 0; i < line.Length; i++)
        {
            char ch = line[i];

            if (inQuotes)
            {
                if (ch == '"')
                {
                    if (i + 1 < line.Length && line[i + 1] == '"')
                    {
                        current.Append('"');
                        i++;
                    }
                    else
                    {
                        // Text after the closing quote is still appended to the same field until
                        // the next delimiter.
                        inQuotes = false;
                    }
                }
                else
                {
                    current.Append(ch);
                }

                continue;
            }

            // A quote opens a quoted field only at field start; a quote mid-field is kept as a
            // literal character.
            if (ch == '"' && current.Length == 0)
            {
                inQuotes = true;
            }
            else if (ch == delimiter)
            {
                columns.Add(current.ToString());
                current.Clear();
            }
            else
            {
                current.Append(ch);
            }
        }

        // The final column is always added, so a trailing delimiter produces a trailing empty
        // column, e.g. "a,b," gives three.
        columns.Add(current.ToString());
        return [.. columns];
    }
}
