using System.Globalization;

namespace Garneno.Storage.Memory;

/// <summary>
/// Physical memory from the OS: <c>/proc/meminfo</c> on Linux, the runtime's GC memory figures
/// elsewhere. Any failure reads as <c>0</c> (unknown).
/// </summary>
public sealed class PhysicalMemoryProbe : IPhysicalMemoryProbe
{
    public long GetTotalPhysicalBytes() => OperatingSystem.IsLinux()
        ? ReadMemInfo("MemTotal:")
        : GC.GetGCMemoryInfo().TotalAvailableMemoryBytes;

    public long GetAvailablePhysicalBytes()
    {
        if (OperatingSystem.IsLinux())
        {
            return ReadMemInfo("MemAvailable:");
        }

        var info = GC.GetGCMemoryInfo();
        return Math.Max(0, info.TotalAvailableMemoryBytes - info.MemoryLoadBytes);
    }

    /// <summary>Reads one "Name:   12345 kB" row of /proc/meminfo, in bytes.</summary>
    private static long ReadMemInfo(string field)
    {
        try
        {
            foreach (var line in File.ReadLines("/proc/meminfo"))
            {
                if (line.StartsWith(field, StringComparison.Ordinal))
                {
                    var parts = line[field.Length..].Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    return long.Parse(parts[0], CultureInfo.InvariantCulture) * 1024;
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or FormatException)
        {
        }

        return 0;
    }
}
