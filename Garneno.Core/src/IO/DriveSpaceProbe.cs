namespace Garneno.Core.IO;

/// <summary>Free and total space of the volume that holds a path.</summary>
public readonly record struct DriveSpaceInfo(string VolumeRoot, long AvailableFreeSpaceBytes, long TotalSizeBytes);

/// <summary>Measures the space left on the volume an extraction writes to.</summary>
public interface IDriveSpaceProbe
{
    /// <exception cref="IOException">The volume cannot be queried.</exception>
    /// <exception cref="UnauthorizedAccessException">The volume may not be queried.</exception>
    DriveSpaceInfo GetSpace(string path);
}

/// <inheritdoc />
public sealed class DriveSpaceProbe : IDriveSpaceProbe
{
    public DriveSpaceInfo GetSpace(string path)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);
        var full = Path.GetFullPath(path);
        // The volume is the longest mount point that contains the path (the root on Windows).
        DriveInfo? best = null;
        foreach (var drive in DriveInfo.GetDrives())
        {
            var root = drive.RootDirectory.FullName;
            if (full.StartsWith(root, OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal)
                && (full.Length == root.Length || root.EndsWith(Path.DirectorySeparatorChar) || full[root.Length] == Path.DirectorySeparatorChar)
                && (best is null || root.Length > best.RootDirectory.FullName.Length))
            {
                best = drive;
            }
        }

        if (best is null)
            throw new IOException($"No volume holds '{full}'.");
        return new DriveSpaceInfo(best.RootDirectory.FullName, best.AvailableFreeSpace, best.TotalSize);
    }
}
