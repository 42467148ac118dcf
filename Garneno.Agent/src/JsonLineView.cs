using System.Buffers;
using System.Text;
using System.Text.Json;

namespace Garneno.Agent;

/// <summary>
/// A line that parses as JSON, viewed as one Range-indexed document rather
/// than a token stream: an entry-level cursor is a structural cut position,
/// never a fragment of a separator. Every stretch between structural cuts is
/// re-emitted as valid JSON; string values that hold JSON documents are parsed
/// and re-emitted as strings. Every window anchor is a cut, so windows always
/// begin at entry boundaries.
/// </summary>
internal sealed class JsonLineView
{
    /// <summary>
    /// Hard ceiling on nested-document decoding, so a crafted string chain
    /// terminates: at the ceiling string leaves pass through unparsed.
    /// </summary>
    internal const int MaxNestedJsonDecodeDepth = 8;

    /// <summary>
    /// Positions count decoded characters of the rebuilt document, not offsets into the original
    /// line.
    /// </summary>
    private readonly Container _root;
    private readonly int[] _cuts;

    private JsonLineView(Container root)
    {
        _root = root;

        // Both ends are always cuts, so every window search has a start and an end to land on.
        var cuts = new SortedSet<int> { 0, root.End };
        AddCuts(root, cuts);
        _cuts = [.. cuts];
    }

    /// <summary>Total length of the reconstructed document.</summary>
    internal int Length => _root.End;

    /// <summary>
    /// Parses <paramref name="text"/> into a view, or returns <see langword="null"/>
    /// when it is not a JSON document (after optional leading whitespace).
    /// </summary>
    /// <param name="text">The log line.</param>
    internal static JsonLineView? TryCreate(string text)
    {
        ArgumentNullException.ThrowIfNull(text);

        if (!TryParse(text, out var document))
        {
            return null;
        }

        using (document)
        {
            var position = 0;
            // Depth starts at 1, so at most seven levels of string-encoded documents are unpacked
            // beneath the line itself.
            return new JsonLineView((Container)Build(document.RootElement, 1, false, ref position));
        }
    }

    /// <summary>The nearest structural cut at or before <paramref name="index"/>.</summary>
    /// <param name="index">An index into the document.</param>
    internal int SnapToCut(int index)
    {
        var found = Array.BinarySearch(_cuts, Math.Clamp(index, 0, Length));
        // An index between cuts falls back to the previous one; the clamp and the cut at 0 keep
        // the complement in range.
        return found >= 0 ? _cuts[found] : _cuts[~found - 1];
    }

    /// <summary>
    /// The largest run of whole stretches starting at cut <paramref name="from"/>
    /// whose <paramref name="measure"/>d length fits <paramref name="budget"/>;
    /// the first stretch is taken whole even past the budget, so progress is
    /// guaranteed. <paramref name="elideOversizeValue"/> swaps an oversize first
    /// stretch for a placeholder.
    /// </summary>
    /// <param name="from">A structural cut.</param>
    /// <param name="budget">The maximum measured length to fit.</param>
    /// <param name="measure">Measures a candidate window's length in the caller's units.</param>
    /// <param name="elideOversizeValue">Whether to elide an oversize first stretch.</param>
    /// <returns>The window text, the next cut, and whether the first stretch was taken whole.</returns>
    internal (string Text, int NextCut, bool Elided) Slice(
        int from,
        int budget,
        Func<string, int> measure,
        bool elideOversizeValue)
    {
        ArgumentNullException.ThrowIfNull(measure);

        // Largest end index (a cut) whose rendering still measures within budget;
        // measuring need not be monotonic in cuts, so the bisection settles for a
        // maximal rather than exact fit.
        var low = Array.BinarySearch(_cuts, from);
        low = low >= 0 ? low : ~low - 1;
        var firstStretchEnd = low;
        // A stretch can measure no shorter than its index span, so cuts past from plus budget are
        // never tried.
        var high = Array.BinarySearch(_cuts, Math.Min(Length, from + budget));
        high = high >= 0 ? high : ~high - 1;

        while (low < high)
        {
            // Rounding mid up stops the bisection from looping forever once low and high are
            // adjacent.
            var mid = low + (high - low + 1) / 2;
            if (measure(Render(from, _cuts[mid], false)) <= budget)
            {
                low = mid;
            }
            else
            {
                high = mid - 1;
            }
        }

        if (low > firstStretchEnd)
        {
            return (Render(from, _cuts[low], false), _cuts[low], false);
        }

        // The opening stretch alone exceeds the budget: take it whole (one
        // oversize value must never starve the loop).
        var whole = _cuts[Math.Min(firstStretchEnd + 1, _cuts.Length - 1)];
        return (Render(from, whole, elideOversizeValue), whole, true);
    }

    /// <summary>
    /// Renders the structural stretches covering [<paramref name="from"/>,
    /// <paramref name="to"/>) — both cuts — re-closing containers left open by
    /// the window. A string straddling a window edge is clipped back to a
    /// fragment.
    /// </summary>
    /// <param name="from">A structural cut.</param>
    /// <param name="to">A structural cut.</param>
    /// <param name="elide">Whether touched oversize values elide whole.</param>
    internal string Render(int from, int to, bool elide)
    {
        return RenderContainer(_root, from, to, elide);
    }

    private static bool TryParse(
        string text,
        [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out JsonDocument? document)
    {
        document = null;
        var span = text.AsSpan().TrimStart();
        // Only objects and arrays count; a bare number or quoted string is left as a plain line.
        if (span.IsEmpty || span[0] is not '[' and not '{')
        {
            return false;
        }

        try
        {
            document = JsonDocument.Parse(text);
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    private static void AddCuts(Container container, SortedSet<int> cuts)
    {
        // Containers add no cuts of their own, so every cut lies at a leaf edge and windows open
        // at entry boundaries.
        foreach (var child in container.ChildrenFrom(0))
        {
            switch (child)
            {
                case Container inner:
                    AddCuts(inner, cuts);
                    break;
                default:
                    cuts.Add(child.Start);
                    cuts.Add(child.End);
                    break;
            }
        }
    }

    private static Node Build(JsonElement element, int depth, bool encoded, ref int position)
    {
        var start = position;
        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
            case JsonValueKind.Array:
                var container = new Container(start, element.ValueKind == JsonValueKind.Object, encoded);
                if (element.ValueKind == JsonValueKind.Object)
                {
                    foreach (var property in element.EnumerateObject())
                    {
                        // Object keys take up no positions; only values advance the running
                        // position.
                        container.Add(property.Name, Build(property.Value, depth, false, ref position));
                    }
                }
                else
                {
                    foreach (var item in element.EnumerateArray())
                    {
                        container.Add(null!, Build(item, depth, false, ref position));
                    }
                }

                container.End = position;
                return container;

            // A nested document is built in place of the string, so its leaves carry positions in
            // the same coordinate space.
            case JsonValueKind.String
              when depth < MaxNestedJsonDecodeDepth && element.GetString() is { } text && TryParse(text, out var nested):
                using (nested)
                {
                    // A string that holds a JSON document is built as an
                    // encoded container.
                    return Build(nested.RootElement, depth + 1, true, ref position);
                }

            case JsonValueKind.String:
                var decoded = element.GetString()!;
                // Decoded length, not escaped length, advances the position, so windows never
                // split an escape sequence.
                position += decoded.Length;
                return new StringLeaf(start, decoded);

            default:
                var raw = element.GetRawText();
                position += raw.Length;
                return new Leaf(start, raw);
        }
    }

    private bool InStretch(Node node, int from, int to, bool elide)
    {
        if (node.Start == node.End)
        {
            // An empty value is kept only at the start of a window, or at the very end of the
            // document, so no empty value is emitted twice.
            return from <= node.Start && (node.Start < to || node.Start == to && to == Length);
        }

        if (node is not Leaf leaf || leaf is StringLeaf || elide)
        {
            return node.Start < to && node.End > from;
        }

        // A non-string value renders only when wholly contained: a fragment
        // of one would be a broken token.
        return from <= node.Start && node.End <= to;
    }

    private string RenderContainer(Container container, int from, int to, bool elide)
    {
        var buffer = new ArrayBufferWriter<byte>();
        using var writer = new Utf8JsonWriter(buffer);
        WriteContainer(writer, container, from, to, elide);
        writer.Flush();
        return Encoding.UTF8.GetString(buffer.WrittenSpan);
    }

    private void WriteContainer(Utf8JsonWriter writer, Container container, int from, int to, bool elide)
    {
        if (container.IsObject)
        {
            writer.WriteStartObject();
        }
        else
        {
            writer.WriteStartArray();
        }

        foreach (var (key, child) in container.EntriesFrom(from))
        {
            // Children are ordered by position, so the first one starting after the window ends
            // all later ones too.
            if (child.Start > to)
            {
                break;
            }

            if (!InStretch(child, from, to, elide))
            {
                continue;
            }

            if (key is not null)
            {
                writer.WritePropertyName(key);
            }

            WriteNode(writer, child, from, to, elide);
        }

        if (container.IsObject)
        {
            writer.WriteEndObject();
        }
        else
        {
            writer.WriteEndArray();
        }
    }

    private void WriteNode(Utf8JsonWriter writer, Node node, int from, int to, bool elide)
    {
        switch (node)
        {
            // An inner document that arrived string-encoded goes back out as a string.
            case Container inner when inner.Encoded:
                // The inner document renders against the same window, then is re-encoded as one
                // string value.
                writer.WriteStringValue(RenderContainer(inner, from, to, elide));
                break;
            case Container inner:
                WriteContainer(writer, inner, from, to, elide);
                break;
            // Elision replaces every non-empty leaf the window touches, strings included, since
            // this case precedes the string case.
            case Leaf { End: var leafEnd, Start: var leafStart } when elide && leafEnd > leafStart:
                writer.WriteStringValue("[long token elided]");
                break;
            case StringLeaf stringLeaf:
                var localFrom = Math.Max(from - stringLeaf.Start, 0);
                // A string straddling either edge is cut to the overlap; for a leaf at 10..20 in
                // window 15..30 the chars 5..10 are kept.
                var localTo = Math.Min(to, stringLeaf.End) - stringLeaf.Start;
                writer.WriteStringValue(stringLeaf.Value.AsSpan(localFrom, localTo - localFrom));
                break;
            case Leaf leaf:
                // Raw text of numbers, booleans and null is re-checked by the writer rather than
                // trusted.
                writer.WriteRawValue(leaf.Raw, skipInputValidation: false);
                break;
        }
    }

    private abstract class Node(int start)
    {
        public int Start { get; } = start;

        public int End { get; set; } = start;
    }

    /// <summary>A non-container value, re-emitted verbatim.</summary>
    private class Leaf : Node
    {
        public Leaf(int start, string raw)
            : base(start)
        {
            Raw = raw;
            // Zero-length leaves, such as an empty string, share start and end and are handled
            // apart in window tests.
            End = start + raw.Length;
        }

        public string Raw { get; }
    }

    /// <summary>A string value, kept decoded so windows re-encode it correctly.</summary>
    private sealed class StringLeaf(int start, string value) : Leaf(start, value)
    {
        public string Value { get; } = value;
    }

    /// <summary>An object or array whose children re-emit within a window.</summary>
    private sealed class Container(int start, bool isObject, bool encoded) : Node(start)
    {
        private readonly List<string?> _keys = [];
        private readonly List<Node> _children = [];

        public bool IsObject { get; } = isObject;

        public bool Encoded { get; } = encoded;

        public void Add(string? key, Node child)
        {
            _keys.Add(key);
            _children.Add(child);
        }

        public IEnumerable<Node> ChildrenFrom(int index)
        {
            for (var i = FirstEndingAtOrAfter(index); i < _children.Count; i++)
            {
                yield return _children[i];
            }
        }

        public IEnumerable<(string? Key, Node Child)> EntriesFrom(int index)
        {
            for (var i = FirstEndingAtOrAfter(index); i < _children.Count; i++)
            {
                yield return (_keys[i], _children[i]);
            }
        }

        /// <summary>Children tile the document end to end, so window lookups binary-search.</summary>
        private int FirstEndingAtOrAfter(int index)
        {
            var low = 0;
            var high = _children.Count;
            while (low < high)
            {
                var mid = low + (high - low) / 2;
                // Because end positions rise along the children, this finds the first child that
                // could reach the window.
                if (_children[mid].End < index)
                {
                    low = mid + 1;
                }
                else
                {
                    high = mid;
                }
            }

            return low;
        }
    }
}
