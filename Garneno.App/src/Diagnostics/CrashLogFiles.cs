namespace Garneno.App.Diagnostics;

/// <summary>
/// The crash logs: one file per program instance, named from the instance stamp, in the log
/// folder. Old ones are pruned at startup, keeping the newest <see cref="RetainedFileCount"/>.
/// </summary>
internal static class CrashLogFiles
{
    public const int RetainedFileCount = 10;
    public const string FileNamePrefix = "garneno-for-veeam-crash-";
    public const string SearchPattern = FileNamePrefix + "*.log";

    public static string FileNameFor(string instanceStamp) => FileNamePrefix + instanceStamp + ".log";

    /// <summary>Deletes all but the newest crash logs in <paramref name="folder"/>; a file that
    /// cannot be deleted stays.</summary>
    public static void PruneOldCrashLogs(string folder)
    {
        try
        {
            if (!Directory.Exists(folder)) return;
            var stale = new DirectoryInfo(folder).GetFiles(SearchPattern)
                .OrderByDescending(f => f.LastWriteTimeUtc)
                .Skip(RetainedFileCount);
            foreach (var file in stale)
            {
                try { file.Delete(); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
