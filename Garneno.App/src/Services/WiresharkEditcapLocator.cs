namespace Garneno.App.Services;

/// <summary>
/// Finds Wireshark's <c>editcap</c>: in the Wireshark install folders of Windows and macOS
/// (and Homebrew's), then on every folder of PATH.
/// </summary>
public sealed class WiresharkEditcapLocator : IWiresharkEditcapLocator
{
    private readonly IEditcapProbe _probe;

    public WiresharkEditcapLocator(IEditcapProbe? probe = null) => _probe = probe ?? new SystemEditcapProbe();

    public Task<EditcapAvailability> LocateAsync(CancellationToken ct = default)
    {
        var exe = _probe.IsWindows ? "editcap.exe" : "editcap";
        var candidates = new List<string>();
        if (_probe.IsWindows)
        {
            foreach (var folder in new[] { Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86 })
            {
                var root = _probe.GetFolderPath(folder);
                if (!string.IsNullOrEmpty(root)) candidates.Add(Path.Combine(root, "Wireshark", exe));
            }
        }
        else if (_probe.IsMacOS)
        {
            candidates.Add("/Applications/Wireshark.app/Contents/MacOS/editcap");
            candidates.Add("/opt/homebrew/bin/editcap");
        }

        foreach (var dir in (_probe.GetEnvironmentVariable("PATH") ?? string.Empty)
                     .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            candidates.Add(Path.Combine(dir, exe));
        }

        var found = candidates.FirstOrDefault(_probe.FileExists);
        return Task.FromResult(new EditcapAvailability(found is not null, found ?? string.Empty));
    }
}
