/*
 * Streams a tar, or a gzip-compressed tar, entry by entry and writes each regular file below the
 * destination folder under its archive path. Each entry first meets cap checks that abort the
 * whole run. It then meets per-entry rules that drop just that entry through the local Drop
 * helper. Surviving entries are written with CreateNew and recorded in the index returned with the
 * drop list. Folders are only made as parents of written files. The byte total, the meter's byte
 * count and the index grow only after a file's data has been copied.
 */
using System.Formats.Tar;
using System.Globalization;
using System.IO.Compression;
using System.Text;
using Garneno.Core.ArchiveSafety;

namespace Garneno.Workflows.GlobalProtect;

/// <summary>
/// Extracts a tech-support file (a tar, usually gzip-compressed) under the caps of
/// <see cref="TsfExtractOptions"/>. Entries that can't be written safely are dropped and listed;
/// an archive past the total size or entry-count cap is refused with an
/// <see cref="ArchiveGuardException"/>. Links are never followed or created.
/// </summary>
public sealed class TsfExtractor
{
    /// <summary>Drops past this many are only counted.</summary>
    private const int MaxListedDrops = 1000;

    /// <summary>The archive path with control characters shown as '?', safe to log and display.</summary>
    public static string ToDisplayablePath(string relativePath)
    {
        // Each character maps to exactly one character, so the length is kept. Example:
        // "logs/a\tb.txt" becomes "logs/a?b.txt".
        var builder = new StringBuilder(relativePath.Length);
        foreach (var c in relativePath)
        {
            builder.Append(char.IsControl(c) ? '?' : c);
        }

        return builder.ToString();
    }

    public async Task<TsfExtractionResult> ExtractWithDropsAsync(
        string archivePath,
        string destinationDirectory,
        TsfExtractOptions? options,
        IProgress<TsfExtractProgress>? progress,
        CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(archivePath);
        ArgumentException.ThrowIfNullOrWhiteSpace(destinationDirectory);
        // Without options, the defaults of TsfExtractOptions apply.
        var caps = options ?? new TsfExtractOptions();
        var diskAware = caps.SizeGuard == ArchiveSizeGuardMode.DiskAware;
        // The full form matters because Ancestors stops by comparing path lengths against this
        // root, and every target is built from it.
        var root = Path.GetFullPath(destinationDirectory);
        Directory.CreateDirectory(root);

        await using var file = new FileStream(archivePath, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, useAsync: true);
        var archiveBytesTotal = file.Length;
        var magic = new byte[2];
        // A gzip stream starts with the bytes 1F 8B. Anything else, including a file shorter than
        // two bytes, is read as a plain tar after the rewind to position 0.
        var isGzip = await file.ReadAtLeastAsync(magic, 2, throwOnEndOfStream: false, ct).ConfigureAwait(false) == 2
            && magic[0] == 0x1F && magic[1] == 0x8B;
        file.Position = 0;
        await using Stream content = isGzip ? new GZipStream(file, CompressionMode.Decompress) : file;
        await using var reader = new TarReader(content);

        var index = new List<TsfIndexEntry>();
        var drops = new List<TsfExtractionDrop>();
        var suppressed = 0;
        // Keys are archive paths compared without case, so two entries that differ only in case
        // would land on one file on a case-insensitive disk. The stored value is the spelling
        // written first.
        var written = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var entries = 0;
        long bytesWritten = 0, sinceSpaceCheck = long.MaxValue;

        // Keeps the first MaxListedDrops drops in the list and only counts the rest, so an archive
        // with very many bad entries cannot grow the list without bound.
        void Drop(TsfExtractionDrop drop)
        {
            if (drops.Count < MaxListedDrops) drops.Add(drop);
            else suppressed++;
        }

        // With copyData false, DataStream reads straight from the archive and is usable only until
        // the next GetNextEntryAsync call. The copy below finishes before the loop moves on.
        while (await reader.GetNextEntryAsync(copyData: false, ct).ConfigureAwait(false) is { } entry)
        {
            // Every entry counts toward both entry caps, including directories and entries later
            // dropped. With a cap of 1,000, the 1,001st entry aborts the run.
            if (++entries > caps.MaxEntryCount)
            {
                throw new ArchiveGuardException(
                    string.Create(CultureInfo.InvariantCulture, $"Extraction aborted: the archive holds more than {caps.MaxEntryCount:N0} entries."),
                    ArchiveGuardKind.EntryCountLimitExceeded);
            }

            if (entries > caps.EntryBudget)
            {
                throw new ArchiveGuardException(
                    string.Create(CultureInfo.InvariantCulture, $"Extraction aborted: the shared budget of {caps.EntryBudget:N0} entries is spent."),
                    ArchiveGuardKind.EntryBudgetExhausted);
            }

            // Folders are not recorded; they come into being as parents of the files inside them.
            if (entry.EntryType is TarEntryType.Directory or TarEntryType.GlobalExtendedAttributes or TarEntryType.ExtendedAttributes)
            {
                continue;
            }

            // Backslashes become '/' and any number of leading "./" are removed, so "./var/log/x"
            // and "var\log\x" both index as "var/log/x".
            var relative = entry.Name.Replace('\\', '/');
            while (relative.StartsWith("./", StringComparison.Ordinal)) relative = relative[2..];
            var size = entry.Length;
            var segments = relative.Split('/', StringSplitOptions.RemoveEmptyEntries);
            // Drops links, devices and other non-file types, empty names, rooted paths and any "."
            // or ".." segment. The path is made displayable because such names can hold control
            // characters. Detail records the entry type.
            if (entry.EntryType is not (TarEntryType.RegularFile or TarEntryType.V7RegularFile or TarEntryType.ContiguousFile)
                || segments.Length == 0 || relative.StartsWith('/') || Path.IsPathRooted(relative) || segments.Any(s => s is ".." or "."))
            {
                Drop(new TsfExtractionDrop(ToDisplayablePath(relative), TsfExtractionDropReason.UnsafePath, size) { Detail = entry.EntryType.ToString() });
                continue;
            }

            // Files whose name begins with newnslog are dropped by name alone, whatever their
            // size.
            if (segments[^1].StartsWith("newnslog", StringComparison.OrdinalIgnoreCase))
            {
                Drop(new TsfExtractionDrop(relative, TsfExtractionDropReason.NetScalerPerformanceCounter, size));
                continue;
            }

            // The characters refused in a file name differ by platform, so the same entry can be
            // written on one machine and dropped on another.
            if (segments.Any(s => s.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0))
            {
                Drop(new TsfExtractionDrop(ToDisplayablePath(relative), TsfExtractionDropReason.NameUnusableHere, size));
                continue;
            }

            // An entry over the per-file cap is only dropped, and the run goes on.
            if (size > caps.MaxFileSizeBytes)
            {
                Drop(new TsfExtractionDrop(relative, TsfExtractionDropReason.OversizeEntry, size)
                {
                    Detail = string.Create(CultureInfo.InvariantCulture, $"larger than the per-file cap of {caps.MaxFileSizeBytes:N0} bytes"),
                });
                continue;
            }

            // These caps use the size from the tar header, before any data is read. The running
            // total counts only files written so far, so dropped entries never use up the byte
            // caps.
            if (bytesWritten + size > caps.MaxTotalSizeBytes)
            {
                throw new ArchiveGuardException(
                    string.Create(CultureInfo.InvariantCulture, $"Extraction aborted: total uncompressed size exceeds cap {caps.MaxTotalSizeBytes:N0} bytes at '{ToDisplayablePath(relative)}'."),
                    ArchiveGuardKind.TotalUncompressedSizeExceeded);
            }

            if (bytesWritten + size > caps.ByteBudget)
            {
                throw new ArchiveGuardException(
                    string.Create(CultureInfo.InvariantCulture, $"Extraction aborted: the shared budget of {caps.ByteBudget:N0} bytes is spent at '{ToDisplayablePath(relative)}'."),
                    ArchiveGuardKind.TotalSizeBudgetExhausted);
            }

            if (diskAware)
            {
                // Integer ratio of bytes written plus this entry to compressed bytes read so far.
                // Example: 300,000,000 against a position of 2,000,000 gives 150, which aborts the
                // run if the cap is below that and the total is past BombMinUncompressedBytes.
                // Math.Max keeps the divisor at least 1.
                if (bytesWritten + size > caps.BombMinUncompressedBytes && (bytesWritten + size) / Math.Max(1, file.Position) > caps.BombMaxCompressionRatio)
                {
                    throw new ArchiveGuardException(
                        string.Create(CultureInfo.InvariantCulture, $"Extraction aborted: the archive expands more than {caps.BombMaxCompressionRatio}:1."),
                        ArchiveGuardKind.CompressionRatioExceeded);
                }

                // The free-space probe runs when this counter reaches the recheck interval, then
                // the counter restarts at zero. The probe compares free space with this entry's
                // size only.
                sinceSpaceCheck += size;
                if (sinceSpaceCheck >= caps.FreeSpaceRecheckIntervalBytes)
                {
                    sinceSpaceCheck = 0;
                    if (new DriveInfo(root).AvailableFreeSpace < size)
                    {
                        throw new ArchiveGuardException(
                            string.Create(CultureInfo.InvariantCulture, $"Extraction aborted: not enough free space in '{root}' for '{ToDisplayablePath(relative)}'."),
                            ArchiveGuardKind.InsufficientDiskSpace);
                    }
                }
            }

            // Example: once "Logs/a.txt" has been written, "logs/A.txt" is dropped with
            // RelatedPath "Logs/a.txt".
            if (written.TryGetValue(relative, out var existing))
            {
                Drop(new TsfExtractionDrop(relative, TsfExtractionDropReason.NameCaseCollision, size) { RelatedPath = existing });
                continue;
            }

            var target = Path.Combine([root, .. segments]);
            var parent = Path.GetDirectoryName(target)!;
            // A folder already stands where this file would go, for instance the parent made for
            // an earlier "a/b.txt" when this entry is "a".
            if (Directory.Exists(target))
            {
                Drop(new TsfExtractionDrop(relative, TsfExtractionDropReason.FileNamedLikeAFolder, size));
                continue;
            }

            // The reverse case: an earlier file "a" blocks "a/b.txt", and RelatedPath then holds
            // "a" relative to root.
            if (Ancestors(parent, root).FirstOrDefault(File.Exists) is { } fileInTheWay)
            {
                Drop(new TsfExtractionDrop(relative, TsfExtractionDropReason.FolderNamedLikeAFile, size)
                {
                    RelatedPath = Path.GetRelativePath(root, fileInTheWay).Replace('\\', '/'),
                });
                continue;
            }

            try
            {
                // CreateNew throws IOException when the target exists, so no file is overwritten.
                // That failure and permission failures drop only this entry.
                Directory.CreateDirectory(parent);
                await using (var output = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, useAsync: true))
                {
                    // The meter counts the file as created as soon as it is opened, before any
                    // data is copied.
                    caps.WriteMeter?.RecordFileCreated();
                    if (entry.DataStream is { } data)
                    {
                        await data.CopyToAsync(output, ct).ConfigureAwait(false);
                    }
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Drop(new TsfExtractionDrop(relative, TsfExtractionDropReason.EntryWriteFailed, size) { Detail = ex.Message });
                continue;
            }

            // bytesWritten and the meter take the header size, not a count of the bytes the copy
            // produced.
            caps.WriteMeter?.RecordBytesWritten(size);
            bytesWritten += size;
            written[relative] = relative;
            index.Add(new TsfIndexEntry(relative, target, size, entry.ModificationTime.ToUniversalTime()));
            // Reports the compressed stream's position against the archive's file length, so a
            // consumer can show the fraction of the archive read.
            progress?.Report(new TsfExtractProgress(relative, file.Position, archiveBytesTotal, index.Count));
        }

        return new TsfExtractionResult(index, drops)
        {
            SuppressedDropCount = suppressed,
            FilesWritten = index.Count,
            BytesWritten = bytesWritten,
        };
    }

    private static IEnumerable<string> Ancestors(string directory, string root)
    {
        // Yields the folder and each parent above it, stopping before root. For root/a/b it yields
        // root/a/b, then root/a.
        for (var current = directory; current.Length > root.Length; current = Path.GetDirectoryName(current)!)
        {
            yield return current;
        }
    }
}
