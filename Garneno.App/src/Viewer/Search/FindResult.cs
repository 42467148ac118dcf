namespace Garneno.App.Viewer.Search;

/// <summary>
/// Outcome of a single Ctrl+F… The single hit lives in <see cref="Hit"/>;
/// <see cref="Wrapped"/> is true when the scan hit the top or bottom of the document and
/// continued from the other end. <see cref="Error"/> is non-null when validation or a
/// match-limit trip prevented a hit from being returned — the caller surfaces it but the
/// app keeps running (never crash the viewer on a user's regex mistake).
/// </summary>
public sealed record FindResult(SearchHit? Hit, bool Wrapped, SearchError? Error)
{
    /// <summary>True when the result has a usable hit (i.e. no error and Hit is non-null).</summary>
    public bool Found => Hit is not null && Error is null;
}
