namespace Garneno.App.Viewer.Search;

/// <summary>Which way <see cref="ISearchEngine.FindNextAsync"/> walks from a
/// given <see cref="SearchPosition"/>.</summary>
public enum SearchDirection
{
    /// <summary>
    /// Backward walks toward line 1 from the start position.
    /// </summary>
    Forward,
    Backward,
}
