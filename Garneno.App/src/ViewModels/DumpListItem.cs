using System;
using Garneno.WindowsDump;

namespace Garneno.App.ViewModels;

/// <summary>
/// A dump file as presented in a selection list: the parsed <see cref="DumpFileInfo"/> plus the
/// display-ready name, size, and last-write-time strings the dialog binds to.
/// </summary>
/// <param name="dump">The parsed dump metadata.</param>
public sealed class DumpListItem(DumpFileInfo dump)
{
    /// <summary>
    /// Gets the parsed dump metadata.
    /// </summary>
    public DumpFileInfo Dump { get; } = dump ?? throw new ArgumentNullException(nameof(dump));

    /// <summary>
    /// Gets the file name (no directory) of the dump, for the list's primary column.
    /// </summary>
    public string FileName => FileNameOf(Dump.FilePath);

    /// <summary>
    /// Returns the final path segment of <paramref name="path"/>, handling both separator
    /// styles.
    /// </summary>
    /// <param name="path">The fully-qualified path to take the file name from.</param>
    /// <returns>The file name portion of <paramref name="path"/>.</returns>
    public static string FileNameOf(string path)
    {
        // Splits on both '/' and '\' whatever the running OS, so "C:\dumps\a.dmp" gives "a.dmp"
        // even where Path.GetFileName would not treat '\' as a separator.
        ArgumentNullException.ThrowIfNull(path);
        int cut = path.LastIndexOfAny(['/', '\\']);
        // With no separator the whole input comes back. A trailing separator yields an empty name.
        return cut < 0 ? path : path[(cut + 1)..];
    }

    /// <summary>
    /// Gets a short human-readable label for <see cref="DumpFileInfo.Kind"/>.
    /// </summary>
    public string KindDisplay => Dump.Kind switch
    {
        DumpKind.CompleteMemory => "Complete memory",
        DumpKind.KernelMemory => "Kernel memory",
        DumpKind.Minidump => "Minidump",
        DumpKind.LiveKernelMemory => "Live kernel",
        DumpKind.AppCrashReport => "App crash (WER)",
        DumpKind.AppCrashDump => "App crash (user-mode)",
        _ => "Unknown",
    };

    /// <summary>
    /// Gets the file size as a short byte-unit string (B/KB/MB/GB/TB) for the dialog's list.
    /// </summary>
    public string SizeDisplay => FormatBytes(Dump.ByteLength);

    /// <summary>
    /// Gets the file's last-write time, formatted as <c>yyyy-MM-dd HH:mm:ss UTC</c> for the
    /// dialog's list.
    /// </summary>
    public string LastWriteDisplay =>
        $"{Dump.LastWriteUtc.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture)} UTC";

    /// <summary>
    /// Formats <paramref name="bytes"/> as a short human-readable size string.
    /// </summary>
    /// <param name="bytes">The raw byte count.</param>
    /// <returns>A string like <c>1.4 GB</c> or <c>512 KB</c>.</returns>
    private static string FormatBytes(long bytes)
    {
        // Units stop at TB. Sizes of 1024 TB or more stay in TB, and the index never runs past the
        // array.
        string[] units = ["B", "KB", "MB", "GB", "TB"];
        double value = bytes;
        int unitIndex = 0;
        // Example: 1,500,000 bytes becomes 1464.8 KB, then 1.4 MB. A negative count skips the loop
        // and prints as bytes.
        while (value >= 1024 && unitIndex < units.Length - 1)
        {
            value /= 1024;
            unitIndex++;
        }

        // "0.#" keeps one decimal and drops a trailing zero, so 1024 shows "1 KB" and 512 shows
        // "512 B". InvariantCulture always uses '.'.
        return $"{value.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture)} {units[unitIndex]}";
    }
}
