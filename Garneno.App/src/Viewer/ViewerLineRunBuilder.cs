/*
 * Splits one line's display text into alternating plain and highlighted runs, treating each hit's
 * StartColumn as a column within that text. Hits are walked in the given order with a cursor, so
 * they must be sorted by column. A hit that starts before the cursor (overlapping an earlier hit)
 * or past the end of the text is skipped.
 */
using System.Globalization;
using Garneno.App.ViewModels;
using Garneno.App.Viewer.Search;

namespace Garneno.App.Viewer;

/// <summary>Builds a small number of highlighted display runs for one visible line.</summary>
public static class ViewerLineRunBuilder
{
    /// <summary>Maximum runs rendered for one visible line.</summary>
    public const int MaxRunsPerLine = 200;

    /// <summary>Builds runs for <paramref name="displayText"/> from hits within the line's absolute range.</summary>
    public static ViewerLineRuns Build(string displayText, IReadOnlyList<SearchHit>? hits, SearchHit? currentHit = null)
    {
        ArgumentNullException.ThrowIfNull(displayText);
        if (hits is null || hits.Count == 0 || displayText.Length == 0)
        {
            return ViewerLineRuns.None;
        }

        // The cap counts hits, not resulting runs, so 201 hits are refused even if many would be
        // skipped.
        if (hits.Count > MaxRunsPerLine)
        {
            return new ViewerLineRuns(
                Array.Empty<ViewerLineRun>(),
                string.Create(
                    CultureInfo.InvariantCulture,
                    $"{hits.Count:N0} matches on this line — highlighting is capped at {MaxRunsPerLine:N0}."));
        }

        var runs = new List<ViewerLineRun>();
        var cursor = 0;
        foreach (var hit in hits)
        {
            var localStart = hit.StartColumn;
            if (localStart < cursor || localStart >= displayText.Length)
            {
                continue;
            }

            // A zero-length hit is widened to one character, and the length is clipped at the text
            // end. For example, a hit at column 8 with length 5 on 10-character text gives length
            // 2.
            var length = Math.Max(hit.Length, 1);
            length = Math.Min(length, displayText.Length - localStart);
            if (localStart > cursor)
            {
                runs.Add(new ViewerLineRun(displayText.Substring(cursor, localStart - cursor), false, false));
            }

            // The current hit is recognised by line number and start column only, not by length.
            var isCurrent = currentHit is { } current && current.LineNumber == hit.LineNumber && current.StartColumn == hit.StartColumn;
            runs.Add(new ViewerLineRun(displayText.Substring(localStart, length), true, isCurrent));
            cursor = localStart + length;
        }

        // When every hit was skipped, None is returned rather than a single unhighlighted run.
        if (runs.Count == 0)
        {
            return ViewerLineRuns.None;
        }

        if (cursor < displayText.Length)
        {
            runs.Add(new ViewerLineRun(displayText.Substring(cursor), false, false));
        }

        return new ViewerLineRuns(runs, null);
    }
}

/// <summary>One run of literal display text and whether it belongs to a search match.</summary>
public readonly record struct ViewerLineRun(string Text, bool IsHit, bool IsCurrentHit);
