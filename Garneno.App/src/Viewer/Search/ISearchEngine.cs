namespace Garneno.App.Viewer.Search;

/// <summary>
/// The one per-mode Find implementation (Normal, Extended, Regex) —
/// <see cref="FindNextAsync"/> and <see cref="FindAllAsync"/> operate with
/// zero shell (Avalonia/DuckDB/UI) dependency.
/// </summary>
public interface ISearchEngine
{
    /// <summary>
    /// Pre-flight check: names the exact failing condition instead of
    /// running a search at all.
    /// </summary>
    SearchError? Validate(SearchQuery query);

    /// <summary>
    /// Finds the next (or previous, per <paramref name="direction"/>) match
    /// starting after/before <paramref name="from"/>.
    /// </summary>
    Task<FindResult> FindNextAsync(
        SearchQuery query,
        SearchPosition from,
        SearchDirection direction,
        CancellationToken ct);

    /// <summary>
    /// Enumerates every match across the whole file, reporting
    /// <paramref name="progress"/> as it scans.
    /// </summary>
    Task<FindAllResult> FindAllAsync(
        SearchQuery query,
        IProgress<SearchScanProgress> progress,
        CancellationToken ct);
}
