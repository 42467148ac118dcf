using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Garneno.Agent.Tools;

/// <summary>
/// The single character budget every file tool answers within, so no tool grows its own cap.
///
/// <para>Two bounds, nested: a single line beyond <see cref="MaxLineChars"/> gets an explicit note (the get_lines
/// rule), and past <see cref="MaxResultChars"/> serialized characters of rows a result is trimmed.</para>
/// </summary>
internal static class ToolResultBudget
{
    /// <summary>
    /// The bounds nest: 8,192 per line, within 64,512 per part, within 65,536 per result.
    /// </summary>
    internal const int MaxResultChars = 65_536;

    /// <summary>
    /// The figure a single line of a tool result is held to, nested inside <see cref="MaxResultChars"/>; past it
    /// the line carries a note saying that get_lines returns it whole.
    /// </summary>
    internal const int MaxLineChars = 8_192;

    /// <summary>
    /// The ceiling one part of a JSON line is held to when a line is read in parts, below
    /// <see cref="MaxResultChars"/>.
    /// </summary>
    internal const int MaxLineTextChars = 64_512;

    /// <summary>
    /// One logical line, clipped to <see cref="MaxLineChars"/> for a tool result — the single place the get_lines
    /// rule is kept. The note says how much there was, so that a line that ended can be told apart from an answer
    /// that was cut short.
    /// </summary>
    internal readonly record struct ClippedLine(string Text, string? Note);

    internal static ClippedLine ClipLine(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        // A line up to 8,192 characters is returned as is, with a null note.
        if (text.Length <= MaxLineChars) return new(text, null);
        // A JSON line is shortened value by value, so what is kept still reads as its leading values.
        if (JsonLineView.TryCreate(text) is { } json)
        {
            (string head, int kept, bool oversize) = json.Slice(0, MaxLineChars, static s => s.Length, true);
            // Oversize means the first value alone was longer than MaxLineChars.
            string note = oversize
                ? string.Create(CultureInfo.InvariantCulture, $"This JSON line ({text.Length:N0} characters) opens with one value longer than {MaxLineChars:N0} characters, shown as [long token elided] — get_lines returns all of the line.")
                : string.Create(CultureInfo.InvariantCulture, $"This JSON line ({text.Length:N0} characters) is shortened to its leading values, {kept:N0} of its {json.Length:N0} characters of values — get_lines returns all of the line.");
            return new(head, note);
        }
        // Plain lines are never cut: their text is left out and the note points to get_lines.
        return new(
            string.Empty,
            string.Create(CultureInfo.InvariantCulture, $"This line ({text.Length:N0} characters) is too long for this result, and a line is never cut, so its text is left out here — get_lines returns it whole."));
    }

    /// <summary>
    /// A row whose line text is clipped by <see cref="ClipLine"/>; when the line was clipped, the row is copied
    /// into a JSON object that carries the note under <c>clipped</c>.
    /// </summary>
    /// <typeparam name="TLine">The result's line record.</typeparam>
    internal static object ClippedRow<TLine>(TLine line, string text, Func<TLine, string, object> rowOf)
    {
        ArgumentNullException.ThrowIfNull(rowOf);
        ClippedLine clipped = ClipLine(text);
        object row = rowOf(line, clipped.Text);
        if (clipped.Note is null) return row;
        // AsObject throws unless rowOf's row serializes to a JSON object.
        JsonObject node = JsonSerializer.SerializeToNode(row)!.AsObject();
        node["clipped"] = clipped.Note;
        return node;
    }

    /// <summary>A result's line rows bounded to the result: the rows, and how many are omitted.</summary>
    internal readonly record struct BoundedRows(object[] Rows, int Omitted);

    /// <summary>
    /// The one bound a result's line rows are carried under. The rows are returned whole while their serialized
    /// characters stay within <see cref="MaxResultChars"/>; otherwise the lines are clipped and as many rows as fit
    /// are kept.
    /// </summary>
    internal static BoundedRows BoundLineRows<TLine>(
        IReadOnlyList<TLine> lines,
        Func<TLine, string> textOf,
        Func<TLine, string, object> rowOf)
    {
        ArgumentNullException.ThrowIfNull(lines);
        ArgumentNullException.ThrowIfNull(textOf);
        ArgumentNullException.ThrowIfNull(rowOf);
        object[] rows = new object[lines.Count];
        // A long total keeps the sum from overflowing before the budget check.
        long chars = 0;
        for (int i = 0; i < lines.Count; i++)
        {
            rows[i] = rowOf(lines[i], textOf(lines[i]));
            chars += SerializedChars(rows[i]);
            // One unclipped row past the budget discards this pass, and every row is rebuilt from
            // the start with its line clipped.
            if (chars > MaxResultChars) return BoundClipped(lines, textOf, rowOf);
        }
        return new(rows, 0);
    }

    /// <summary>
    /// How many of <paramref name="rows"/> fit within <see cref="MaxResultChars"/> serialized characters — at least
    /// one once the rows do not all fit.
    /// </summary>
    internal static int CountRowsThatFit(IReadOnlyList<object> rows)
    {
        ArgumentNullException.ThrowIfNull(rows);
        long chars = 0;
        for (int i = 0; i < rows.Count; i++)
        {
            chars += SerializedChars(rows[i]);
            // When row i tips the total over, rows 0 to i-1 fit; with i = 0 the result is still 1,
            // so one oversized first row is kept.
            if (chars > MaxResultChars) return Math.Max(1, i);
        }
        return rows.Count;
    }

    /// <summary>
    /// This counts characters of the JSON text, so escaping weighs in: a quote serializes as two
    /// characters.
    /// </summary>
    internal static int SerializedChars(object value) =>
        JsonSerializer.Serialize(value).Length;

    /// <summary>
    /// The part of a JSON line that starts at <paramref name="fromChar"/>, cut value by value within
    /// <see cref="MaxLineTextChars"/> serialized characters; <see cref="LinePart.End"/> is where the next part
    /// continues.
    /// </summary>
    internal static LinePart ReadJsonPart(JsonLineView json, int fromChar)
    {
        ArgumentNullException.ThrowIfNull(json);
        ArgumentOutOfRangeException.ThrowIfNegative(fromChar);
        int start = json.SnapToCut(fromChar);
        // A start at or past the end gives an empty part with From, End and Total all equal, so a
        // caller stepping by End stops there.
        if (start >= json.Length)
            return new(string.Empty, json.Length, json.Length, json.Length, false);
        (string view, int end, bool oversize) = json.Slice(start, MaxLineTextChars, SerializedChars, false);
        return new(view, start, end, json.Length, oversize);
    }

    private static BoundedRows BoundClipped<TLine>(
        IReadOnlyList<TLine> lines,
        Func<TLine, string> textOf,
        Func<TLine, string, object> rowOf)
    {
        List<object> rows = new();
        long chars = 0;
        foreach (TLine line in lines)
        {
            object row = ClippedRow(line, textOf(line), rowOf);
            chars += SerializedChars(row);
            // The first row is always kept, even when it alone passes the budget, so a result is
            // never empty for a non-empty input and may exceed MaxResultChars by that one row.
            if (chars > MaxResultChars && rows.Count > 0) break;
            rows.Add(row);
        }
        // Omitted counts the tail rows left out, since rows are only ever dropped from the end.
        return new(rows.ToArray(), lines.Count - rows.Count);
    }

    /// <summary>A part of a line: its slice, the half-open <c>[From, End)</c> span of <c>[0, Total)</c> it holds,
    /// and whether that span is one value the ceiling still had to cut.</summary>
    internal readonly record struct LinePart(string Text, int From, int End, int Total, bool Oversize);
}
