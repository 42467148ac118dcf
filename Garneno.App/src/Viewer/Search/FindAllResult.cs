using System.Collections.Generic;

namespace Garneno.App.Viewer.Search;

/// <summary>
/// Outcome of a Show All operation. <see cref="Lines"/> lists every line that
/// matched (and the matches on it), in document order. <see cref="TotalHits"/> is the
/// aggregate hit count across those lines. <see cref="Stopped"/> is true when the walker
/// paused at the configured page-offset progress interval / safety cap before reaching the
/// end of the document; <see cref="StoppedAtLine"/> tells the caller where to resume from.
/// <see cref="Error"/> mirrors <see cref="FindResult"/> — applies when validation or a
/// match-limit trip aborted the run.
/// </summary>
public sealed record FindAllResult(
    IReadOnlyList<SearchLineHits> Lines,
    long TotalHits,
    bool Stopped,
    long StoppedAtLine,
    SearchError? Error);
