namespace Garneno.Core.EventLogs;

/// <summary>One log file an installed application writes.</summary>
public sealed record DiscoveredAppLog(string LogPath, string DisplayName, AccessState Access, string? AccessReason);

/// <summary>Finds the log files installed applications write, for the OS event-log wizard.</summary>
public interface IInstalledAppLogDiscovery
{
    Task<IReadOnlyList<DiscoveredAppLog>> DiscoverAsync(CancellationToken ct);
}

/// <summary>
/// Lists the <c>*.log</c> files in the OS's shared application log folders (<c>/var/log</c> on
/// Linux, <c>/Library/Logs</c> on macOS, the common application data folder on Windows) and
/// whether each can be read.
/// </summary>
public sealed class InstalledAppLogDiscovery : IInstalledAppLogDiscovery
{
    private const int MaxDepth = 2;

    private readonly IReadOnlyList<string> _roots;

    public InstalledAppLogDiscovery() : this(DefaultRoots()) { }

    public InstalledAppLogDiscovery(IReadOnlyList<string> roots) => _roots = roots;

    public Task<IReadOnlyList<DiscoveredAppLog>> DiscoverAsync(CancellationToken ct) => Task.Run(() =>
    {
        var found = new List<DiscoveredAppLog>();
        foreach (var root in _roots)
        {
            if (!Directory.Exists(root))
                continue;
            var options = new EnumerationOptions { RecurseSubdirectories = true, MaxRecursionDepth = MaxDepth, IgnoreInaccessible = true };
            foreach (var path in Directory.EnumerateFiles(root, "*.log", options))
            {
                ct.ThrowIfCancellationRequested();
                var display = Path.GetRelativePath(root, path);
                try
                {
                    using (File.OpenRead(path)) { }
                    found.Add(new DiscoveredAppLog(path, display, AccessState.Full, null));
                }
                catch (UnauthorizedAccessException)
                {
                    found.Add(new DiscoveredAppLog(path, display, AccessState.NeedsElevation, "Readable only with elevated rights."));
                }
                catch (IOException ex)
                {
                    found.Add(new DiscoveredAppLog(path, display, AccessState.NeedsElevation, ex.Message));
                }
            }
        }

        return (IReadOnlyList<DiscoveredAppLog>)found.OrderBy(l => l.LogPath, StringComparer.OrdinalIgnoreCase).ToList();
    }, ct);

    private static IReadOnlyList<string> DefaultRoots()
    {
        if (OperatingSystem.IsWindows())
            return [Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)];
        if (OperatingSystem.IsMacOS())
            return ["/Library/Logs"];
        return ["/var/log"];
    }
}
