namespace Garneno.App.Viewer.Search;

internal abstract class CompiledSearch
{
    /// <summary>
    /// Searches line from fromColumn onward; start and length hold a match only when this returns
    /// true.
    /// </summary>
    public abstract bool TryFindNextInLine(ReadOnlySpan<char> line, int fromColumn, out int start, out int length);
}

/// <summary>
/// A file a search may scan, with where it comes from, its size and an optional reason
/// it is skipped.
/// </summary>
public sealed record FileSearchTarget(string AbsolutePath, string DisplayName, Guid? SourceId, long ByteLength, string? SkipReason)
{
    /// <summary>
    /// Any non-null SkipReason marks the target as not searchable; its text is never inspected
    /// here.
    /// </summary>
    public bool IsSearchable => SkipReason is null;
}

/// <summary>
/// Hit groupings by lines in the specific file.
/// </summary>
public sealed record FileHitGroup(FileSearchTarget Target, IReadOnlyList<SearchLineHits> Lines, long TotalHits, bool Truncated, long StoppedAtLine, SearchError? Error, string? NotSearchedReason)
{
    /// <summary>
    /// Whether the file was actually scanned — false for skipped placeholders (for example
    /// dumps or other non-text formats) and genuinely unreadable files.
    /// </summary>
    public bool WasSearched => NotSearchedReason is null && Error is null;

    /// <summary>Matching line numbers, in hit order.</summary>
    public IReadOnlyList<long> MatchedOrdinals => [.. Lines.Select(l => l.LineNumber)];
}
