using System;
using System.Collections.Generic;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using Garneno.App.Services;
using Garneno.App.Viewer;
using Garneno.App.Viewer.Search;

namespace Garneno.App.ViewModels;

/// <summary>
/// The per-line result of a viewer search match-offset decomposition: the maximal hit runs in a line's
/// displayed prefix + the combined overflow label. Cached on the slot, not recomputed per paint frame.
/// </summary>
public sealed record ViewerLineRuns(IReadOnlyList<ViewerLineRun> Runs, string? OverflowLabel)
{
    /// <summary>
    /// Shared empty result for unreadable lines; it has no runs and a null label, so HasHitRuns and
    /// HasHitOverflow are both false.
    /// </summary>
    public static ViewerLineRuns None { get; } = new(Array.Empty<ViewerLineRun>(), null);
}

/// <summary>
/// One loaded viewer line. Holds the RAW segment text; every cap, mapping, and decomposition step runs only
/// ON DEMAND — never eagerly. A line flagged <see cref="IsReadable"/>=false shows a dash and carries no
/// search/decomposition state.
/// </summary>
public sealed partial class ViewerLineSlot : ObservableObject
{
    /// <summary>The per-line display cap, measured in UTF-16 characters.</summary>
    public const int DisplayCharCap = 4096;

    private readonly string _rawText;
    private readonly IReadOnlyList<SearchHit>? _hits;
    private readonly SearchHit? _currentHit;

    // Cached on first use; discarded only when the full-expand override changes the display text.
    private ViewerLineRuns? _runs;

    public ViewerLineSlot(
        long segmentIndex,
        RawFileLineSegment segment,
        string rawText,
        bool isReadable,
        bool isMatch,
        bool isCurrentMatch,
        IReadOnlyList<SearchHit>? hits = null,
        SearchHit? currentHit = null,
        bool isBookmarked = false,
        bool isContextRow = false)
    {
        _rawText = rawText;
        _hits = hits;
        _currentHit = currentHit;
        SegmentIndex = segmentIndex;
        LineNumber = segment.LineNumber;
        IsContinuation = segment.IsContinuation;
        IsReadable = isReadable;
        IsBookmarked = isBookmarked;
        IsContextRow = isContextRow;
        // Assign the backing fields directly so construction raises no PropertyChanged events.
        _isMatch = isMatch;
        _isCurrentMatch = isCurrentMatch;
    }

    public long SegmentIndex { get; }
    public long LineNumber { get; }
    public bool IsContinuation { get; }
    public bool IsReadable { get; }
    public bool IsBookmarked { get; }
    public bool IsContextRow { get; }

    /// <summary>The bookmark glyph (empty string when not bookmarked).</summary>
    public string BookmarkGlyph => IsBookmarked ? "🔖" : string.Empty;

    /// <summary>"…" on a continuation row, else the N0 line number (InvariantCulture).</summary>
    public string LineNumberDisplay => IsContinuation ? "…" : LineNumber.ToString("N0", CultureInfo.InvariantCulture);

    /// <summary>
    /// True only when the raw text is strictly longer than the cap; a line of exactly 4096
    /// characters is shown whole and offers no expansion.
    /// </summary>
    public bool IsTruncated => _rawText.Length > DisplayCharCap;

    /// <summary>The "… show more" affordance shows only when truncated and not yet expanded.</summary>
    public bool ShowExpandAffordance => IsTruncated && !IsExpanded;

    /// <summary>The text to render: a dash for an unreadable line, else the cap-applied (unless expanded)
    /// + control-mapped text. Computed on demand.</summary>
    public string DisplayText
    {
        get
        {
            // Checked first so unreadable lines never touch the raw text or the mapper.
            if (!IsReadable)
            {
                return "—";
            }

            // The cap cuts by UTF-16 index, so a surrogate pair straddling index 4096 is split;
            // the cut happens before control-char mapping so the cap counts raw characters.
            string takenText = IsExpanded || !IsTruncated ? _rawText : _rawText[..DisplayCharCap];
            return RawFileLineReader.MapControlCharsForDisplay(takenText);
        }
    }

    /// <summary>The maximal hit runs of the displayed prefix — empty (= "no highlights") when unreadable.</summary>
    public IReadOnlyList<ViewerLineRun> Runs => Decomposition.Runs;

    /// <summary>
    /// Reading this builds the decomposition on first access even if Runs was never bound.
    /// </summary>
    public bool HasHitRuns => Decomposition.Runs.Count > 0;

    /// <summary>The combined overflow label, or null.</summary>
    public string? HitOverflowLabel => Decomposition.OverflowLabel;

    public bool HasHitOverflow => HitOverflowLabel is not null;

    /// <summary>The "show more" label with the size of the hidden tail in whole KB.</summary>
    public string ExpandLabel =>
        string.Create(CultureInfo.InvariantCulture, $"… show more ({Math.Max(0, _rawText.Length - DisplayCharCap) / 1024} KB)");

    /// <summary>
    /// Built once per slot from the displayed text, not the raw text, so run offsets line up with
    /// what is painted; an unreadable line never calls the builder.
    /// </summary>
    private ViewerLineRuns Decomposition =>
        _runs ??= IsReadable
            ? ViewerLineRunBuilder.Build(DisplayText, _hits, _currentHit)
            : ViewerLineRuns.None;

    /// <summary>The full-expand action: drop the cached display decomposition (the displayed prefix
    /// is about to change), turn the cap off, and tell the view the decomposition props re-evaluated.</summary>
    public void Expand()
    {
        // Clear the cache before setting IsExpanded: the property change re-reads DisplayText, and
        // a stale decomposition would keep hit runs computed against the shorter prefix.
        _runs = null;
        IsExpanded = true;
        // These four are derived from the cached decomposition rather than from IsExpanded, so the
        // generated notifications on IsExpanded do not cover them.
        OnPropertyChanged(nameof(Runs));
        OnPropertyChanged(nameof(HasHitRuns));
        OnPropertyChanged(nameof(HitOverflowLabel));
        OnPropertyChanged(nameof(HasHitOverflow));
    }

    /// <summary>
    /// Whether the "show more" expansion is applied; a change also re-evaluates the display text and the
    /// expand affordance.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DisplayText))]
    [NotifyPropertyChangedFor(nameof(ShowExpandAffordance))]
    private bool _isExpanded;

    /// <summary>Whether this line matches the search.</summary>
    [ObservableProperty]
    private bool _isMatch;

    /// <summary>Whether this line is the one the Prev/Next cursor currently rests on.</summary>
    [ObservableProperty]
    private bool _isCurrentMatch;
}
