namespace Garneno.App.Viewer.Search;

/// <summary>
/// Everything the search engine needs to enumerate one file's lines to EOF
/// — the seam that lets every <c>Find</c> operation be exercised against
/// real on-disk files without constructing the shell's viewer.
/// </summary>
public interface ILineTextSource
{
    /// <summary>Total number of lines in this file.</summary>
    long LineCount { get; }

    /// <summary>
    /// Returns line <paramref name="lineNumber"/> (1-based, matching
    /// <see cref="SearchPosition"/>'s own address model) as read-only
    /// characters.
    /// </summary>
    ReadOnlyMemory<char> GetLine(long lineNumber);
}
