using System.Globalization;
using Garneno.Core.ArchiveSafety;
using Garneno.Core.IO;
using Garneno.Workflows.GlobalProtect;

namespace Garneno.App.Operations;

/// <summary>
/// The disk-aware extraction guards the importer applies on top of <see cref="TsfExtractOptions"/>:
/// the compression-bomb shape, the free-space reserve, and the refusals each guard raises as an
/// <see cref="ArchiveGuardException"/> of the matching kind.
/// </summary>
internal static class ArchiveDiskGuard
{
    /// <summary>The smallest free-space reserve kept on the destination volume (256 MiB).</summary>
    internal const long MinReserveBytes = 256L * 1024 * 1024;

    /// <summary>
    /// An entry is bomb-shaped once it expands past <see cref="TsfExtractOptions.BombMinUncompressedBytes"/>
    /// at more than <see cref="TsfExtractOptions.BombMaxCompressionRatio"/> times its compressed size.
    /// </summary>
    public static bool IsBombShaped(long uncompressedBytes, long compressedBytes, TsfExtractOptions caps) =>
        uncompressedBytes > caps.BombMinUncompressedBytes
        && uncompressedBytes / Math.Max(1L, compressedBytes) > caps.BombMaxCompressionRatio;

    /// <summary>The space left free on the volume: 5% of its size, at least <see cref="MinReserveBytes"/>.</summary>
    public static long ComputeReserveBytes(DriveSpaceInfo space) =>
        Math.Max(MinReserveBytes, space.TotalSizeBytes / 20);

    /// <summary>Whether <paramref name="totalBytes"/> fit on the volume with the reserve still free.</summary>
    public static bool Fits(long totalBytes, DriveSpaceInfo space) =>
        totalBytes <= space.AvailableFreeSpaceBytes - ComputeReserveBytes(space);

    /// <summary>
    /// Whether an I/O failure is the disk running full or a quota being reached (ENOSPC/EDQUOT on
    /// Unix, ERROR_DISK_FULL/ERROR_HANDLE_DISK_FULL on Windows).
    /// </summary>
    public static bool IsOutOfSpace(IOException ex) =>
        OperatingSystem.IsWindows()
            ? ex.HResult is unchecked((int)0x80070070) or unchecked((int)0x80070027)
            : ex.HResult is 28 or 122;

    public static ArchiveGuardException CreateBombShapeError(string entryName, long uncompressedBytes, long compressedBytes) =>
        new(Format($"Extraction aborted: '{TsfExtractor.ToDisplayablePath(entryName)}' expands from {compressedBytes:N0} to {uncompressedBytes:N0} bytes — shaped like a compression bomb."),
            ArchiveGuardKind.CompressionRatioExceeded);

    public static ArchiveGuardException CreateEntryBudgetError(int entryBudget) =>
        new(Format($"Extraction aborted: the shared budget of {entryBudget:N0} entries is spent."),
            ArchiveGuardKind.EntryBudgetExhausted);

    public static ArchiveGuardException CreateByteBudgetError(long byteBudget) =>
        new(Format($"Extraction aborted: the shared budget of {byteBudget:N0} bytes is spent."),
            ArchiveGuardKind.TotalSizeBudgetExhausted);

    public static ArchiveGuardException CreateEntryCountError(int entryCount, int maxEntryCount) =>
        new(Format($"Extraction aborted: the archive holds {entryCount:N0} entries, more than {maxEntryCount:N0}."),
            ArchiveGuardKind.EntryCountLimitExceeded);

    public static ArchiveGuardException CreateInsufficientSpaceError(long totalBytes, DriveSpaceInfo space, long reserveBytes, string destinationDirectory) =>
        new(Format($"Extraction aborted: the archive expands to {totalBytes:N0} bytes, but '{destinationDirectory}' has {space.AvailableFreeSpaceBytes:N0} bytes free and {reserveBytes:N0} must stay free."),
            ArchiveGuardKind.InsufficientDiskSpace);

    public static ArchiveGuardException CreateMarginExhaustedError(DriveSpaceInfo space, long reserveBytes, string destinationDirectory) =>
        new(Format($"Extraction aborted: '{destinationDirectory}' is down to {space.AvailableFreeSpaceBytes:N0} free bytes, within the {reserveBytes:N0}-byte reserve."),
            ArchiveGuardKind.MarginExhausted);

    private static string Format(FormattableString message) => message.ToString(CultureInfo.InvariantCulture);
}
