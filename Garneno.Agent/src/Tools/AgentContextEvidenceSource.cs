/*
 * Looks up a line's text by source id and line number among the lines already loaded in an agent
 * context. The first lookup builds an index that maps each source to the span from its first to
 * its last position in the list. Each span is flagged sorted only if its lines sit next to each
 * other with strictly rising line numbers. Sorted spans are searched by binary search. Other spans
 * fall back to a linear scan whose length is charged against one budget for the life of the
 * instance; once the budget runs out, those lookups fail.
 */
using Garneno.Core.Models;
using Garneno.Core.Agent;

namespace Garneno.Agent.Tools;

/// <summary>
/// Lazy per-source line index over already loaded capture/package evidence.
/// It is deliberately not a second scanner: no disk/archive reads, and incoherent
/// inputs degrade to demotion rather than message-keyed matching.
/// </summary>
public sealed class AgentContextEvidenceSource : IClaimEvidenceSource
{
    /// <summary>
    /// Maximum loaded-window lines examined per verification pass across all
    /// pointer misses. Normal stamped evidence is exact-indexed; this caps only
    /// older/incoherent unsorted-segment fallback work.
    /// </summary>
    public const int ScanBudget = 2_000_000;

    private readonly IReadOnlyList<LogLine> _lines;
    /// <summary>
    /// The index stays null until the first lookup, then it is built once and reused.
    /// </summary>
    private Dictionary<Guid, Segment>? _index;
    /// <summary>
    /// This budget only decreases and is never refilled.
    /// </summary>
    private int _scanBudgetRemaining = ScanBudget;

    public AgentContextEvidenceSource(IAgentContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        Sources = context.Sources;
        _lines = context.Lines;
    }

    public IReadOnlyList<LogSource> Sources { get; }

    public bool TryGetLineText(Guid sourceId, long lineNumber, out string text)
    {
        // On every false return the output text is the empty string.
        text = string.Empty;
        _index ??= BuildIndex();
        if (!_index.TryGetValue(sourceId, out var segment)) return false;
        var index = segment.Sorted
            ? BinarySearch(segment, lineNumber)
            : LinearSearch(segment, sourceId, lineNumber);
        if (index < 0) return false;
        text = _lines[index].Text;
        return true;
    }

    private Dictionary<Guid, Segment> BuildIndex()
    {
        var builders = new Dictionary<Guid, Builder>();
        for (var i = 0; i < _lines.Count; i++)
        {
            var r = _lines[i].Ref;
            if (!builders.TryGetValue(r.SourceId, out var builder))
            {
                builders[r.SourceId] = new Builder
                {
                    Start = i,
                    End = i + 1,
                    LastIndex = i,
                    Sorted = true,
                };
                continue;
            }
            // Sorted stays true only while each line of this source directly follows the previous
            // one with a higher line number. If a source sits at positions 0 and 1 and again at 5,
            // the gap clears Sorted and End becomes 6, so the span also covers other sources'
            // lines at positions 2 to 4.
            builder.Sorted &= i == builder.LastIndex + 1 &&
                r.LineNumber > _lines[builder.LastIndex].Ref.LineNumber;
            builder.LastIndex = i;
            builder.End = i + 1;
        }

        var result = new Dictionary<Guid, Segment>(builders.Count);
        foreach (var (sourceId, builder) in builders)
            result[sourceId] = new Segment(builder.Start, builder.End, builder.Sorted);
        return result;
    }

    private int BinarySearch(Segment segment, long lineNumber)
    {
        int lo = segment.Start, hi = segment.End - 1;
        while (lo <= hi)
        {
            // Writing the midpoint as lo + (hi - lo) / 2 avoids overflowing lo + hi.
            var mid = lo + (hi - lo) / 2;
            var candidate = _lines[mid].Ref.LineNumber;
            if (candidate == lineNumber) return mid;
            if (candidate < lineNumber) lo = mid + 1;
            else hi = mid - 1;
        }
        return -1;
    }

    private int LinearSearch(Segment segment, Guid sourceId, long lineNumber)
    {
        var length = segment.End - segment.Start;
        // The whole span is charged before scanning, even if the match comes early. With 2,000,000
        // remaining, a 1,500,000-line span leaves 500,000, and a second such lookup returns -1
        // without scanning.
        if (length > _scanBudgetRemaining) return -1;
        _scanBudgetRemaining -= length;
        for (var i = segment.Start; i < segment.End; i++)
        {
            var r = _lines[i].Ref;
            // The source id is checked too, because an unsorted span can include other sources'
            // lines.
            if (r.LineNumber == lineNumber && r.SourceId == sourceId) return i;
        }
        return -1;
    }

    /// <summary>
    /// Start is inclusive and End is exclusive.
    /// </summary>
    private readonly record struct Segment(int Start, int End, bool Sorted);

    private sealed class Builder
    {
        public required int Start { get; init; }
        public required int End { get; set; }
        public required int LastIndex { get; set; }
        public required bool Sorted { get; set; }
    }
}
