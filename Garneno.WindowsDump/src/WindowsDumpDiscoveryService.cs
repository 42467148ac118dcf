/*
 * Lists dump files from a fixed sequence of (folder, pattern, kind) locations on a thread-pool
 * task. Each folder is searched recursively, and files are keyed by full path ignoring case. The
 * first location that reports a path decides its kind, so the order in Locations matters. Missing
 * folders are skipped, and the result is sorted newest first.
 */
namespace Garneno.WindowsDump;

/// <summary>
/// Lists the dumps Windows keeps: MEMORY.DMP, the Minidump and LiveKernelReports folders, the
/// per-user CrashDumps folder, the WER LocalDumps folders from the registry, WER's report
/// archive, and the folders the caller adds. Newest first.
/// </summary>
public sealed class WindowsDumpDiscoveryService : IDumpDiscoveryService
{
    private readonly IReadOnlyList<string> _additionalFolders;

    public WindowsDumpDiscoveryService()
        : this([])
    {
    }

    public WindowsDumpDiscoveryService(IReadOnlyList<string> additionalFolders)
    {
        // The list is kept as given, and its folders are read on every discovery.
        _additionalFolders = additionalFolders ?? throw new ArgumentNullException(nameof(additionalFolders));
    }

    public Task<IReadOnlyList<DumpFileInfo>> DiscoverAsync(CancellationToken ct = default) =>
        Task.Run<IReadOnlyList<DumpFileInfo>>(() =>
        {
            // A file that one location already reported, such as a registry-configured folder that
            // repeats CrashDumps, keeps the kind of the earlier location.
            var found = new Dictionary<string, DumpFileInfo>(StringComparer.OrdinalIgnoreCase);
            foreach (var (folder, pattern, kind) in Locations())
            {
                if (!Directory.Exists(folder))
                {
                    continue;
                }

                // An error partway through a folder abandons the rest of that folder only; files
                // already added from it stay in the result.
                try
                {
                    foreach (var file in Directory.EnumerateFiles(folder, pattern, SearchOption.AllDirectories))
                    {
                        // The exception filter below does not catch OperationCanceledException, so
                        // cancellation ends the whole discovery.
                        ct.ThrowIfCancellationRequested();
                        var info = new FileInfo(file);
                        found.TryAdd(info.FullName, new DumpFileInfo(
                            info.FullName, kind, info.Length, new DateTimeOffset(info.LastWriteTimeUtc, TimeSpan.Zero)));
                    }
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // A folder this user may not read is skipped; the others still count.
                }
            }

            // OrderByDescending is stable, so files with equal write times stay in discovery
            // order.
            return found.Values.OrderByDescending(d => d.LastWriteUtc).ToList();
        }, ct);

    private IEnumerable<(string Folder, string Pattern, DumpKind Kind)> Locations()
    {
        var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var programData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        var crashDumps = Path.Combine(localAppData, "CrashDumps");

        if (windows.Length > 0)
        {
            // Because the search uses AllDirectories, this looks for files named MEMORY.DMP in the
            // whole Windows folder tree, not only at its top.
            yield return (windows, "MEMORY.DMP", DumpKind.KernelMemory);
            yield return (Path.Combine(windows, "Minidump"), "*.dmp", DumpKind.Minidump);
            yield return (Path.Combine(windows, "LiveKernelReports"), "*.dmp", DumpKind.LiveKernelMemory);
        }

        yield return (crashDumps, "*.dmp", DumpKind.AppCrashDump);
        if (OperatingSystem.IsWindows())
        {
            foreach (var folder in WerLocalDumpsRegistry.ReadConfiguredFolders(crashDumps))
            {
                yield return (folder, "*.dmp", DumpKind.AppCrashDump);
            }
        }

        // "*.*dmp" matches any extension ending in "dmp", such as .dmp, .mdmp or .hdmp.
        yield return (Path.Combine(programData, "Microsoft", "Windows", "WER", "ReportArchive"), "*.*dmp", DumpKind.AppCrashReport);
        foreach (var folder in _additionalFolders)
        {
            // Caller folders come last, so a path already found elsewhere keeps that earlier kind.
            yield return (folder, "*.dmp", DumpKind.AppCrashDump);
        }
    }
}
