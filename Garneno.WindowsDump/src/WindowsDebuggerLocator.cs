namespace Garneno.WindowsDump;

/// <summary>
/// Finds the console debugger (cdb) in the Debugging Tools folders of the Windows SDK and then on
/// PATH. Dump analysis is offered on Windows, and elsewhere where a debugger (such as a stand-in)
/// is found; the install hints are always given.
/// </summary>
public sealed class WindowsDebuggerLocator : IDebuggerLocator
{
    public const string WinGetCommand = "winget install Microsoft.WinDbg";
    public const string DownloadUrl = "https://learn.microsoft.com/windows-hardware/drivers/debugger/";

    private readonly IReadOnlyList<string> _probeFolders;

    public WindowsDebuggerLocator()
        : this(DefaultProbeFolders())
    {
    }

    internal WindowsDebuggerLocator(IReadOnlyList<string> probeFolders)
    {
        _probeFolders = probeFolders;
    }

    public Task<DebuggerAvailability> LocateAsync(CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        var executable = OperatingSystem.IsWindows() ? "cdb.exe" : "cdb";
        var location = _probeFolders
            .Select(folder => Path.Combine(folder, executable))
            .FirstOrDefault(File.Exists);
        return Task.FromResult(new DebuggerAvailability(
            OperatingSystem.IsWindows() || location is not null, location is not null, location, WinGetCommand, DownloadUrl));
    }

    private static List<string> DefaultProbeFolders()
    {
        var folders = new List<string>();
        foreach (var root in new[] { Environment.SpecialFolder.ProgramFilesX86, Environment.SpecialFolder.ProgramFiles })
        {
            var programFiles = Environment.GetFolderPath(root);
            if (programFiles.Length > 0)
            {
                folders.Add(Path.Combine(programFiles, "Windows Kits", "10", "Debuggers", Environment.Is64BitOperatingSystem ? "x64" : "x86"));
            }
        }

        folders.AddRange((Environment.GetEnvironmentVariable("PATH") ?? string.Empty)
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
        return folders;
    }
}
