using System.Diagnostics;

namespace Garneno.App.UpdateCheck.Install;

/// <summary>Shows a file in the system's file manager: Explorer with the file selected on
/// Windows, Finder on macOS, and the file's folder through xdg-open elsewhere.</summary>
public sealed class OsFileRevealer : IFileRevealer
{
    public bool Reveal(string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath)) return false;
        var start = OperatingSystem.IsWindows()
            ? new ProcessStartInfo("explorer.exe") { ArgumentList = { "/select," + filePath } }
            : OperatingSystem.IsMacOS()
                ? new ProcessStartInfo("open") { ArgumentList = { "-R", filePath } }
                : new ProcessStartInfo("xdg-open") { ArgumentList = { Path.GetDirectoryName(Path.GetFullPath(filePath))! } };
        start.UseShellExecute = false;
        try
        {
            using var process = Process.Start(start);
            return process is not null;
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            return false;
        }
    }
}
