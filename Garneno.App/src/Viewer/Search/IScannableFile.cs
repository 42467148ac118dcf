namespace Garneno.App.Viewer.Search;

/// <summary>
/// One file's own line-read surface for the Find engine — factored out as
/// an interface so <see cref="ISearchEngine"/> can be exercised against
/// real files without instantiating any shell infrastructure.
/// </summary>
public interface IScannableFile : IDisposable
{
    /// <summary>This file's line-reading surface.</summary>
    ILineTextSource Source { get; }

    /// <summary>Set when this file's initial line read failed (e.g.
    /// file unreadable/locked) — the user-visible failure wording for the
    /// caller to report verbatim.</summary>
    string? ReadFailureReason { get; }
}
