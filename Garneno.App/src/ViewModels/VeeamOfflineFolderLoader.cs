/*
 * Takes an offline log folder, lists it through a caller-supplied enumerator, and then either
 * reports that it is empty or passes the found paths to a caller-supplied loader. Both the folder
 * listing and the loading are injected delegates, so this class only chooses between the two
 * outcomes and builds the empty-folder message.
 */
using System.Globalization;
using Garneno.Workflows;

namespace Garneno.App.ViewModels;

/// <summary>Workspace-level choke point for Veeam offline folder scoping and parallel load.</summary>
internal static class VeeamOfflineFolderLoader
{
    public static async Task LoadAsync(
        string folderPath,
        IGuidedWorkflow workflow,
        Func<string, FolderEnumerationResult> enumerateFolder,
        Func<IReadOnlyList<string>, IGuidedWorkflow, bool, IReadOnlyList<string>, CancellationToken, Task> loadPaths,
        Action<string> notifyEmptyFolder,
        CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(folderPath);
        ArgumentNullException.ThrowIfNull(workflow);
        ArgumentNullException.ThrowIfNull(enumerateFolder);
        ArgumentNullException.ThrowIfNull(loadPaths);
        ArgumentNullException.ThrowIfNull(notifyEmptyFolder);

        var enumeration = enumerateFolder(folderPath);
        if (enumeration.Paths.Count == 0)
        {
            // The recognised extensions are sorted ordinally, so the message lists them in the
            // same order every time.
            var emptyMessage = string.Create(CultureInfo.InvariantCulture,
                $"No log files found in {Path.GetFileName(folderPath)}. Recognised extensions: " +
                $"{string.Join(", ", SessionLoadCoordinator.LogFolderExtensions.Order(StringComparer.Ordinal))}.");
            // Project files found in the folder are only mentioned in the message. In this case
            // loadPaths is never called.
            notifyEmptyFolder(enumeration.ProjectPaths.Count == 0
                ? emptyMessage
                : $"{emptyMessage} {SessionLoadCoordinator.FolderProjectsNotOpenedMessage(enumeration.ProjectPaths)}");
            return;
        }

        // LimitHit and ProjectPaths are passed through unchanged for the loader to act on.
        await loadPaths(enumeration.Paths, workflow, enumeration.LimitHit, enumeration.ProjectPaths, ct).ConfigureAwait(true);
    }
}
