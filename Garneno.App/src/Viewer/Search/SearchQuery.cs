namespace Garneno.App.Viewer.Search;

/// <summary>
/// A user's find-in-page request — the pure value the find bar
/// hands the search service.
/// </summary>
public sealed record SearchQuery(string Text, SearchMode Mode, bool MatchCase,
    bool WholeWord, bool Wrap);
