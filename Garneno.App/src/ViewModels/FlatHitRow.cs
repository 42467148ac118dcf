using Garneno.App.Viewer;
using Garneno.App.Viewer.Search;

namespace Garneno.App.ViewModels;

/// <summary>One row of the virtualized Find-in-Files result list.</summary>
public sealed class FlatHitRow
{
    /// <summary>
    /// Null for header and note rows; hit rows take their text and line number from this instead of
    /// from _text.
    /// </summary>
    private readonly SearchLineHits? _line;
    private readonly string _text;
    /// <summary>
    /// Built on first use and then kept, so rows that never show their runs never pay for building
    /// them.
    /// </summary>
    private ViewerLineRuns? _runs;

    private FlatHitRow(
        FlatHitRowKind kind,
        int rowIndex,
        int groupIndex,
        string text,
        bool isExpanded,
        string tooltip,
        SearchLineHits? line)
    {
        Kind = kind;
        RowIndex = rowIndex;
        GroupIndex = groupIndex;
        _text = text;
        IsExpanded = isExpanded;
        Tooltip = tooltip;
        _line = line;
    }

    /// <summary>Which visual form this row takes.</summary>
    public FlatHitRowKind Kind { get; }

    /// <summary>0-based position in the result row list.</summary>
    public int RowIndex { get; }

    /// <summary>Index of the file group this row belongs to.</summary>
    public int GroupIndex { get; }

    /// <summary>The row's content: a file path, or the matched line's text.</summary>
    public string Text => _line?.LineText ?? _text;

    /// <summary>The 1-based line number of a hit row (its ordinal is 0-based); empty for headers and notes.</summary>
    public string LineNumberDisplay => _line is null
        ? string.Empty
        : (_line.LineNumber + 1).ToString("N0", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>Line number of a hit row; -1 for non-hit rows.</summary>
    public long Ordinal => _line?.LineNumber ?? -1;

    /// <summary>Whether this row's file group is currently expanded.</summary>
    public bool IsExpanded { get; }

    /// <summary>Path tooltip for header rows; empty otherwise.</summary>
    public string Tooltip { get; }

    /// <summary>True for a line-hit row.</summary>
    public bool IsHit => Kind == FlatHitRowKind.Hit;

    /// <summary>True for a file header row.</summary>
    public bool IsHeader => Kind == FlatHitRowKind.FileHeader;

    /// <summary>The expand/collapse glyph for header rows; empty otherwise.</summary>
    public string Chevron => Kind switch
    {
        FlatHitRowKind.FileHeader => IsExpanded ? "▾" : "▸",
        _ => string.Empty,
    };

    /// <summary>The matched line decomposed into ordered runs.</summary>
    public IReadOnlyList<ViewerLineRun> Runs => Decomposition.Runs;

    /// <summary>Whether the line carries any run at all.</summary>
    public bool HasHitRuns => Decomposition.Runs.Count > 0;

    /// <summary>The overflow label when this line is over the per-line cap, else <see langword="null"/>.</summary>
    public string? HitOverflowLabel => Decomposition.OverflowLabel;

    /// <summary>Whether <see cref="HitOverflowLabel"/> is shown.</summary>
    public bool HasHitOverflow => HitOverflowLabel is not null;

    /// <summary>
    /// Header and note rows get ViewerLineRuns.None, so Runs is empty and HitOverflowLabel is null
    /// for them. A hit row builds its runs once from the line text and hits.
    /// </summary>
    private ViewerLineRuns Decomposition =>
        _runs ??= _line is null
            ? ViewerLineRuns.None
            : ViewerLineRunBuilder.Build(_line.LineText, _line.Hits);

    /// <summary>Builds a file header row.</summary>
    public static FlatHitRow Header(int rowIndex, int groupIndex, string text, bool isExpanded)
        => new(FlatHitRowKind.FileHeader, rowIndex, groupIndex, text, isExpanded,
            "Click to expand or collapse; double-click to read this file from line 1.", null);

    /// <summary>Builds a line-hit row.</summary>
    public static FlatHitRow Hit(int rowIndex, int groupIndex, string tooltip, SearchLineHits line)
    {
        ArgumentNullException.ThrowIfNull(line);
        // The text stays empty because Text reads the line's own LineText for hit rows.
        return new FlatHitRow(FlatHitRowKind.Hit, rowIndex, groupIndex, string.Empty, true, tooltip, line);
    }

    /// <summary>Builds a note / overflow row.</summary>
    public static FlatHitRow Note(int rowIndex, int groupIndex, string text, FlatHitRowKind kind)
        => new(kind, rowIndex, groupIndex, text, true, string.Empty, null);
}
