/*
 * Reads log files through ordinary file APIs, whether the path is a UNC share or a local folder.
 * ListFilesAsync runs on the thread pool and returns an empty list for a directory that does not
 * exist. It walks the tree once per pattern and keeps files whose last write time falls inside the
 * window, both ends included. A case-insensitive sorted set removes paths matched by several
 * patterns and returns them in sorted order. CopyFileAsync creates the destination folder, opens
 * the source with ReadWrite sharing so a log still being written can be read, and overwrites any
 * existing destination.
 */
namespace Garneno.Workflows.Veeam;

/// <summary>
/// Reads a Veeam host's log share through the file system: on Windows a UNC path goes over SMB
/// with the operator's own logon.
/// </summary>
internal sealed class FileSystemRemoteFileAccess : IRemoteFileAccess
{
    public Task<IReadOnlyList<string>> ListFilesAsync(
        string uncDirectory,
        IReadOnlyList<string> patterns,
        DateTimeOffset from,
        DateTimeOffset to,
        CancellationToken ct)
    {
        return Task.Run<IReadOnlyList<string>>(() =>
        {
            if (!Directory.Exists(uncDirectory))
            {
                return [];
            }

            var files = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var pattern in patterns)
            {
                foreach (var file in Directory.EnumerateFiles(uncDirectory, pattern, SearchOption.AllDirectories))
                {
                    ct.ThrowIfCancellationRequested();
                    // The last write time is read as UTC and wrapped with a zero offset, so it
                    // compares directly with the caller's window.
                    var written = new DateTimeOffset(File.GetLastWriteTimeUtc(file), TimeSpan.Zero);
                    if (written >= from && written <= to)
                    {
                        files.Add(file);
                    }
                }
            }

            return files.ToList();
        }, ct);
    }

    public async Task CopyFileAsync(string sourcePath, string destinationPath, CancellationToken ct)
    {
        // The destination must include a directory part; its folder chain is created if absent.
        Directory.CreateDirectory(Path.GetDirectoryName(destinationPath)!);
        await using var source = new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 81920, useAsync: true);
        await using var destination = new FileStream(destinationPath, FileMode.Create, FileAccess.Write, FileShare.None, 81920, useAsync: true);
        await source.CopyToAsync(destination, ct).ConfigureAwait(false);
    }
}
