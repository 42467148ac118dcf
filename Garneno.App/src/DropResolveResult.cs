using System.Collections.Generic;

namespace Garneno.App;

/// <summary>
/// Result of resolving a drag-drop payload into a concrete list of filesystem
/// paths: the files to open, how many folders were expanded, how many items
/// could not be read, and whether the file cap was hit.
/// </summary>
internal sealed record DropResolveResult(
    IReadOnlyList<string> FilePaths,
    int FolderCount,
    int UnreadableCount,
    bool LimitHit)
{
    /// <summary>
    /// Project paths found in the dropped folders. Empty by default.
    /// </summary>
    public IReadOnlyList<string> FolderProjectPaths { get; init; } = System.Array.Empty<string>();
}
