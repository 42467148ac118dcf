using Avalonia.Platform.Storage;
using Garneno.App.ViewModels;

namespace Garneno.App;

/// <summary>
/// Pure translation of a raw drag-and-drop <see cref="IStorageItem"/> batch into concrete file
/// paths. A dropped <b>folder</b> expands via the coordinator's bounded
/// enumerator (<see cref="SessionLoadCoordinator.EnumerateLogFilesInFolder"/>)
/// instead of being silently discarded. A plain file passes through unchanged.
///
/// <para><c>IStorageItem.TryGetLocalPath()</c> is an extension on
/// <c>Avalonia.Platform.Storage.StorageProviderExtensions</c>, not a member of the interface.
/// The single place the extension appears is
/// <see cref="Resolve(IReadOnlyList{IStorageItem})"/>;
/// the folder-expand resolution lives in the overload taking the paths and folder-ness
/// directly.</para>
/// </summary>
internal static class DropPathResolver
{
    /// <summary>
    /// Resolve a platform drop payload into concrete local paths (files, and the log files inside
    /// any dropped folder; project paths found in dropped folders populate
    /// <see cref="DropResolveResult.FolderProjectPaths"/>). Non-local items
    /// (<c>TryGetLocalPath</c> null or empty) are skipped.
    /// </summary>
    public static DropResolveResult Resolve(IReadOnlyList<IStorageItem> items)
    {
        ArgumentNullException.ThrowIfNull(items);

        // Project the storage items to (path, isFolder) pairs before delegating.
        // Non-local items yield no tuple.
        var projected = new List<(string Path, bool IsFolder)>(items.Count);
        foreach (var item in items)
        {
            var local = item.TryGetLocalPath();
            if (string.IsNullOrEmpty(local))
                continue;
            // Folder-ness comes from the item's runtime type, since the expand-or-pass decision
            // needs only the path and this flag.
            projected.Add((local, item is IStorageFolder));
        }

        return Resolve(projected, SessionLoadCoordinator.EnumerateLogFilesInFolder);
    }

    /// <summary>
    /// Each entry is a local path plus whether the drop reported it as a folder. Files pass
    /// through untouched; folders call <paramref name="expandFolder"/> (in production
    /// <see cref="SessionLoadCoordinator.EnumerateLogFilesInFolder"/>) and splice its
    /// paths on, deduplicated case-insensitively against paths already resolved by
    /// other items in the same drop. Project paths reported by expanded folders that were not
    /// otherwise resolved surface on <see cref="DropResolveResult.FolderProjectPaths"/>.
    /// </summary>
    public static DropResolveResult Resolve(
        IEnumerable<(string Path, bool IsFolder)> items,
        Func<string, FolderEnumerationResult> expandFolder)
    {
        ArgumentNullException.ThrowIfNull(items);
        ArgumentNullException.ThrowIfNull(expandFolder);

        var resolved = new List<string>();
        // Case-insensitive, so two spellings of one path differing only in case resolve once; the
        // first spelling seen is the one kept.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Project paths are kept in their own lists, separate from the resolved file paths.
        var folderProjectPaths = new List<string>();
        var seenProject = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var recognizedFolders = 0;
        var emptyFolders = 0;
        var anyLimitHit = false;
        foreach (var (path, isFolder) in items)
        {
            if (!isFolder)
            {
                AddUnique(resolved, seen, path);
                continue;
            }

            recognizedFolders++;
            var folder = expandFolder(path);
            // The limit flag is sticky: one truncated folder marks the whole drop as truncated.
            anyLimitHit |= folder.LimitHit;
            // Snapshot the count so the check after the walk can tell whether this folder added
            // any new path.
            var before = resolved.Count;
            foreach (var file in folder.Paths)
            {
                AddUnique(resolved, seen, file);
            }

            // Project paths collected in the same walk; ones already resolved as files are
            // filtered out below.
            foreach (var project in folder.ProjectPaths)
            {
                AddUnique(folderProjectPaths, seenProject, project);
            }

            // A folder counts as empty when it added nothing new, which includes a folder whose
            // files were all already resolved by earlier items in the same drop.
            if (resolved.Count == before)
            {
                emptyFolders++;
            }
        }

        // The filter runs after the loop so that project paths are also dropped when they were
        // resolved as files by an item later in the drop.
        return new DropResolveResult(resolved, recognizedFolders, emptyFolders, anyLimitHit)
        {
            FolderProjectPaths = folderProjectPaths
                .Where(p => !seen.Contains(p))
                .ToList(),
        };
    }

    private static void AddUnique(List<string> resolved, HashSet<string> seen, string path)
    {
        // Adds to the list only when the set accepts the path, which keeps the list in first-seen
        // order with no duplicates.
        if (seen.Add(path))
            resolved.Add(path);
    }
}
