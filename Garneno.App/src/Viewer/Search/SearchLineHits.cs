namespace Garneno.App.Viewer.Search;

/// <summary>
/// Hits on a single line: its number, its text, and the match spans found on that line.
/// </summary>
public sealed record SearchLineHits(
    long LineNumber,
    string LineText,
    IReadOnlyList<SearchHit> Hits);
