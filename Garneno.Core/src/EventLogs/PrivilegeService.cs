/*
 * Reports whether the process runs elevated and gives a per-OS hint on how to relaunch with
 * privileges. Elevation is detected once, in the constructor. Windows checks membership of the
 * built-in Administrator role. Every other OS, macOS included, takes the Unix path: it reads the
 * effective uid from /proc/self/status, and falls back to the USER environment variable.
 */
using System.Globalization;
using System.Runtime.Versioning;
using System.Security.Principal;
using Garneno.Core;

namespace Garneno.Core.EventLogs;

/// <summary>
/// Detects whether Garneno runs with OS privileges needed for wide event log access.
/// </summary>
public sealed class PrivilegeService : IPrivilegeService
{
    public PrivilegeService()
    {
        // IsElevated is computed once and cached, so a later change in the process's privileges is
        // not reflected.
        IsElevated = DetectElevation();
    }

    public bool IsElevated { get; }

    public string ElevationHintForOs
    {
        get
        {
            if (OperatingSystem.IsWindows())
            {
                return "Relaunch Garneno as administrator (right-click → Run as administrator) to read protected event-log channels.";
            }

            if (OperatingSystem.IsMacOS())
            {
                return "Relaunch Garneno with elevated privileges (sudo) to read protected system logs.";
            }

            return "Relaunch Garneno with sudo to read root-owned logs under /var/log and the system journal.";
        }
    }

    private static bool DetectElevation()
    {
        if (OperatingSystem.IsWindows())
        {
            return IsWindowsAdministrator();
        }

        return IsUnixRoot();
    }

    [SupportedOSPlatform("windows")]
    private static bool IsWindowsAdministrator()
    {
        try
        {
            using var identity = WindowsIdentity.GetCurrent();
            var principal = new WindowsPrincipal(identity);
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or InvalidOperationException)
        {
            return false;
        }
    }

    private static bool IsUnixRoot()
    {
        try
        {
            // On Linux, the first Uid line decides the result. If the file is absent, has no Uid
            // line, or throws IOException while being read, the check falls through to comparing
            // USER with root.
            if (File.Exists("/proc/self/status"))
            {
                foreach (var line in File.ReadLines("/proc/self/status"))
                {
                    if (TryParseEffectiveUidIsRoot(line, out var isRoot))
                    {
                        return isRoot;
                    }
                }
            }
        }
        catch (IOException)
        {
            // Fall back to environment-based heuristic.
        }

        var user = Environment.GetEnvironmentVariable("USER");
        return string.Equals(user, "root", StringComparison.Ordinal);
    }

    internal static bool TryParseEffectiveUidIsRoot(string? statusLine, out bool isRoot)
    {
        isRoot = false;
        if (statusLine?.StartsWith("Uid:", StringComparison.Ordinal) != true)
        {
            return false;
        }

        // A line such as "Uid:\t1000\t0\t0\t0" splits into the label followed by the real,
        // effective, saved and filesystem ids. parts[2] is the effective id, so this example gives
        // isRoot true. A Uid line with too few fields or a non-numeric id still returns true with
        // isRoot false, which stops the caller's scan.
        var parts = statusLine.Split('\t', StringSplitOptions.RemoveEmptyEntries);
        isRoot = parts.Length >= 3
                 && int.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out var euid)
                 && euid == 0;
        return true;
    }
}
