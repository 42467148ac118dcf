/*
 * Searches the text of an ILineTextSource one line at a time and reports hits as line, column and
 * length. The public async methods hand the work to a background task, which compiles the query
 * through SearchCompiler, reuses the last compiled form while the same query repeats, and asks the
 * CompiledSearch for the next hit at or after a column. Forward, backward and find-all scans are
 * all built from that single next-hit call. The field _lastScannedLine records the line being
 * examined so that a regex timeout can name it. LiteralCompiledSearch supplies that next-hit call
 * for plain and whole-word text.
 */
using System.Text.RegularExpressions;

namespace Garneno.App.Viewer.Search;

/// <summary>
/// Implements <see cref="ISearchEngine"/> in-process over any
/// <see cref="ILineTextSource"/>: regex (with timeouts), literal and
/// whole-word modes, wrap behaviour, and bounded find-all.
/// </summary>
/// <remarks>
/// Regex and whole-word queries must move through the text one line at a time:
/// running a <see cref="System.Text.RegularExpressions.Regex"/> over the whole buffer
/// would let a match (or a <c>\b</c> lookbehind) cross a line boundary, making
/// the returned line number ambiguous.
/// </remarks>
public sealed class LineSearchEngine : ISearchEngine
{
    /// <summary>
    /// Literal scans check for cancellation only on every 4096th line, so the per-line cost stays
    /// small; regex scans check on every line.
    /// </summary>
    internal const int LiteralCancellationCheckInterval = 4096;
    internal const long ProgressReportInterval = 65_536;
    /// <summary>
    /// Longest line text kept in a find-all result before it is cut and marked with an ellipsis.
    /// </summary>
    internal const int DefaultResultLineTextCap = 4096;

    private readonly ILineTextSource _source;
    private CachedCompilation? _cache;
    private long _lastScannedLine;

    /// <summary>
    /// Once this many hits are collected, find-all stops and flags its result as truncated.
    /// </summary>
    internal long MaxFindAllHits { get; set; } = 200_000;
    internal TimeSpan RegexMatchTimeout { get; set; } = SearchCompiler.DefaultMatchTimeout;
    internal int ResultLineTextCap { get; set; } = DefaultResultLineTextCap;

    public LineSearchEngine(ILineTextSource source)
    {
        ArgumentNullException.ThrowIfNull(source);
        _source = source;
    }

    /// <summary>
    /// An empty query is reported as valid without being compiled. Any other query returns the
    /// compile error, or null when it compiles.
    /// </summary>
    public SearchError? Validate(SearchQuery query)
    {
        ArgumentNullException.ThrowIfNull(query);
        if (query.Text.Length == 0)
        {
            return null;
        }

        TryGetCompiled(query, out _, out var error);
        return error;
    }

    public Task<FindResult> FindNextAsync(
        SearchQuery query,
        SearchPosition from,
        SearchDirection direction,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(query);
        // Passing ct to Task.Run means an already-cancelled token cancels the task before the scan
        // starts. A cancellation thrown later by CheckCancellation also ends the task as
        // cancelled, because it is not caught here.
        return Task.Run(
            () => direction == SearchDirection.Forward ? FindForward(query, from, ct) : FindBackward(query, from, ct),
            ct);
    }

    public Task<FindAllResult> FindAllAsync(
        SearchQuery query,
        IProgress<SearchScanProgress>? progress,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(query);
        return Task.Run(() => FindAllCore(query, progress, ct), ct);
    }

    private FindResult FindForward(SearchQuery query, SearchPosition from, CancellationToken ct)
    {
        if (!TryGetCompiled(query, out var compiled, out var error))
        {
            return new FindResult(null, false, error);
        }

        var count = _source.LineCount;
        if (count == 0 || query.Text.Length == 0)
        {
            return new FindResult(null, false, null);
        }

        // The line is clamped into range. For example, line -5 becomes 0, and a line past the end
        // becomes count - 1.
        var startLine = Math.Clamp(from.Line, 0L, count - 1);
        var isRegex = query.Mode == SearchMode.Regex;
        try
        {
            var scanned = 0L;
            // First pass: the current line, beginning at the caret column.
            for (var line = startLine; line < count; line++)
            {
                CheckCancellation(isRegex, ref scanned, ct);
                var fromColumn = line == startLine ? Math.Max(0, from.Column) : 0;
                if (TryFindInLine(compiled, line, fromColumn, out var hit))
                {
                    return new FindResult(hit, false, null);
                }
            }

            if (!query.Wrap)
            {
                return new FindResult(null, false, null);
            }

            // Wrap pass: 0..startLine inclusive, un-bounded right ends, which
            // covers "same line, before the caret" end-to-end.
            for (long line = 0; line <= startLine; line++)
            {
                CheckCancellation(isRegex, ref scanned, ct);
                if (TryFindInLine(compiled, line, 0, out var hit))
                {
                    // The true flag marks a hit that was found only after wrapping around to the
                    // top.
                    return new FindResult(hit, true, null);
                }
            }

            return new FindResult(null, false, null);
        }
        catch (RegexMatchTimeoutException)
        {
            // _lastScannedLine holds the line whose search ran out of time.
            return new FindResult(null, false, TimeoutError(_lastScannedLine));
        }
    }

    private FindResult FindBackward(SearchQuery query, SearchPosition from, CancellationToken ct)
    {
        if (!TryGetCompiled(query, out var compiled, out var error))
        {
            return new FindResult(null, false, error);
        }

        var count = _source.LineCount;
        if (count == 0 || query.Text.Length == 0)
        {
            return new FindResult(null, false, null);
        }

        var startLine = Math.Clamp(from.Line, 0L, count - 1);
        var isRegex = query.Mode == SearchMode.Regex;
        try
        {
            var scanned = 0L;
            CheckCancellation(isRegex, ref scanned, ct);
            // First pass: the current line, a hit must START before the
            // caret column.
            if (TryFindLastInLine(compiled, startLine, from.Column, out var hit))
            {
                return new FindResult(hit, false, null);
            }

            // Earlier lines, last hit on each.
            for (var line = startLine - 1; line >= 0; line--)
            {
                CheckCancellation(isRegex, ref scanned, ct);
                // int.MaxValue lets every hit on the line qualify, so the last one is returned.
                if (TryFindLastInLine(compiled, line, int.MaxValue, out hit))
                {
                    return new FindResult(hit, false, null);
                }
            }

            if (!query.Wrap)
            {
                return new FindResult(null, false, null);
            }

            // Wrap: from the end of the document down to the start line,
            // inclusive — covers the rest of the start line end-to-end.
            for (var line = count - 1; line >= startLine; line--)
            {
                CheckCancellation(isRegex, ref scanned, ct);
                if (TryFindLastInLine(compiled, line, int.MaxValue, out hit))
                {
                    return new FindResult(hit, true, null);
                }
            }

            return new FindResult(null, false, null);
        }
        catch (RegexMatchTimeoutException)
        {
            return new FindResult(null, false, TimeoutError(_lastScannedLine));
        }
    }

    private FindAllResult FindAllCore(SearchQuery query, IProgress<SearchScanProgress>? progress, CancellationToken ct)
    {
        if (!TryGetCompiled(query, out var compiled, out var error))
        {
            return new FindAllResult(Array.Empty<SearchLineHits>(), 0, false, 0, error);
        }

        var count = _source.LineCount;
        var lines = new List<SearchLineHits>();
        long total = 0;
        var isRegex = query.Mode == SearchMode.Regex;
        if (query.Text.Length == 0)
        {
            return new FindAllResult(lines, 0, false, 0, null);
        }

        var scanned = 0L;
        for (var line = 0L; line < count; line++)
        {
            CheckCancellation(isRegex, ref scanned, ct);
            if (line % ProgressReportInterval == 0 && line > 0)
            {
                progress?.Report(new SearchScanProgress(line, count, total));
            }

            var text = _source.GetLine(line);
            var span = text.Span;
            List<SearchHit>? collected = null;
            var from = 0;
            _lastScannedLine = line;
            while (from <= span.Length)
            {
                bool found;
                int hitStart;
                int hitLength;
                try
                {
                    found = compiled.TryFindNextInLine(span, from, out hitStart, out hitLength);
                }
                catch (RegexMatchTimeoutException)
                {
                    // A timeout drops any hits already found on this line. Only lines finished
                    // earlier are returned, with their total and the error.
                    return new FindAllResult(lines, total, false, 0, TimeoutError(line));
                }

                if (!found)
                {
                    break;
                }

                (collected ??= new List<SearchHit>()).Add(new SearchHit(line, hitStart, hitLength));
                total++;
                if (total >= MaxFindAllHits)
                {
                    // The hits on the line that reached the cap are kept, and the result records
                    // that line as the point where the scan stopped.
                    lines.Add(BuildLineHits(line, text, collected));
                    return new FindAllResult(lines, total, true, line, null);
                }

                // Advancing at least one character keeps a zero-length match from matching at the
                // same column forever. The loop condition allows one last try at span.Length, the
                // end of the line.
                from = hitStart + Math.Max(hitLength, 1);
            }

            if (collected is not null)
            {
                lines.Add(BuildLineHits(line, text, collected));
            }
        }

        progress?.Report(new SearchScanProgress(count, count, total));
        return new FindAllResult(lines, total, false, 0, null);
    }

    private SearchLineHits BuildLineHits(long line, ReadOnlyMemory<char> text, List<SearchHit> hits)
    {
        string lineText;
        var cap = ResultLineTextCap;
        if (text.Length > cap)
        {
            // A 5,000-character line keeps its first 4,096 characters, with "…" appended.
            lineText = string.Concat(text.Span[..cap], "…");
        }
        else
        {
            lineText = text.ToString();
        }

        return new SearchLineHits(line, lineText, hits);
    }

    private bool TryFindInLine(CompiledSearch compiled, long line, int fromColumn, out SearchHit hit)
    {
        _lastScannedLine = line;
        var span = _source.GetLine(line).Span;
        if (compiled.TryFindNextInLine(span, fromColumn, out var start, out var length))
        {
            hit = new SearchHit(line, start, length);
            return true;
        }

        hit = default;
        return false;
    }

    /// <summary>
    /// Finds the last hit on the line that starts before beforeColumn by walking forward through
    /// every hit. For example, on "abab" with "ab": beforeColumn 3 gives the hit at 2, while
    /// beforeColumn 2 stops at the hit at 2 and returns the one at 0.
    /// </summary>
    private bool TryFindLastInLine(CompiledSearch compiled, long line, int beforeColumn, out SearchHit hit)
    {
        _lastScannedLine = line;
        var span = _source.GetLine(line).Span;
        hit = default;
        var found = false;
        var from = 0;
        while (from <= span.Length && compiled.TryFindNextInLine(span, from, out var start, out var length))
        {
            if (start >= beforeColumn)
            {
                break;
            }

            hit = new SearchHit(line, start, length);
            found = true;
            // The same minimum one-character step as in find-all keeps zero-length matches from
            // looping.
            from = start + Math.Max(length, 1);
        }

        return found;
    }

    private bool TryGetCompiled(SearchQuery query, out CompiledSearch compiled, out SearchError? error)
    {
        var cached = _cache;
        // Only the most recent successful compilation is cached, and the match is by query
        // equality. A failed compile leaves the earlier cache entry in place.
        if (cached is not null && query.Equals(cached.Query))
        {
            compiled = cached.Compiled;
            error = null;
            return true;
        }

        // The current RegexMatchTimeout is passed at compile time, so changing it later only
        // affects queries that are compiled after the change.
        if (SearchCompiler.TryCompile(query, RegexMatchTimeout, out compiled, out error))
        {
            _cache = new CachedCompilation(query, compiled);
            return true;
        }

        return false;
    }

    private static void CheckCancellation(bool isRegex, ref long scanned, CancellationToken ct)
    {
        scanned++;
        // For a literal query, the token is checked on calls 4096, 8192 and so on, so a
        // cancellation can go unseen for up to 4,095 lines.
        if (isRegex || scanned % LiteralCancellationCheckInterval == 0)
        {
            ct.ThrowIfCancellationRequested();
        }
    }

    private static SearchError TimeoutError(long line)
        => new($"Regular expression timed out at line {(line + 1).ToString("N0", System.Globalization.CultureInfo.InvariantCulture)} — simplify the pattern.", line);

    private sealed record CachedCompilation(SearchQuery Query, CompiledSearch Compiled);
}

/// <summary>
/// Literal / whole-word search over one line with an allocation-free hit loop.
/// </summary>
internal sealed class LiteralCompiledSearch : CompiledSearch
{
    private readonly string _needle;
    private readonly StringComparison _comparison;
    private readonly bool _wholeWord;

    public LiteralCompiledSearch(string needle, StringComparison comparison, bool wholeWord)
    {
        _needle = needle;
        _comparison = comparison;
        _wholeWord = wholeWord;
    }

    /// <summary>
    /// Returns the first occurrence of the needle that starts at or after fromColumn. An empty
    /// needle, or a fromColumn past the end of the line, never matches.
    /// </summary>
    public override bool TryFindNextInLine(ReadOnlySpan<char> line, int fromColumn, out int start, out int length)
    {
        start = 0;
        length = 0;
        if (_needle.Length == 0 || fromColumn > line.Length)
        {
            return false;
        }

        var searchFrom = fromColumn;
        // The loop stops once too few characters remain for the needle to fit.
        while (searchFrom <= line.Length - _needle.Length)
        {
            var index = line[searchFrom..].IndexOf(_needle.AsSpan(), _comparison);
            if (index < 0)
            {
                return false;
            }

            var candidate = searchFrom + index;
            if (!_wholeWord || IsWholeWordAt(line, candidate, _needle.Length))
            {
                start = candidate;
                length = _needle.Length;
                return true;
            }

            // A rejected whole-word candidate moves the search on by only one character, so
            // overlapping occurrences are still tried. For example, with "cat_cat cat" and the
            // needle "cat", the hits at 0 and 4 touch the underscore and are rejected, and the hit
            // at 8 is accepted.
            searchFrom = candidate + 1;
        }

        return false;
    }

    /// <summary>
    /// A word boundary holds on each side when that side is the edge of the line or a character
    /// that is not a word character.
    /// </summary>
    private static bool IsWholeWordAt(ReadOnlySpan<char> line, int start, int length)
    {
        var before = start == 0 || !IsWordChar(line[start - 1]);
        var afterIndex = start + length;
        var after = afterIndex >= line.Length || !IsWordChar(line[afterIndex]);
        return before && after;
    }

    private static bool IsWordChar(char c)
        => char.IsLetterOrDigit(c) || c == '_';
}
