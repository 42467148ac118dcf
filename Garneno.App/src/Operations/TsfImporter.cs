using System.Collections.Concurrent;
using System.Globalization;
using System.IO.Compression;
using IOFile = System.IO.File;
using Garneno.App.Services;
using Garneno.App.ViewModels;
using Garneno.Core.ArchiveSafety;
using Garneno.Core.Compression;
using Garneno.Core.IO;
using Garneno.Core.Parsing;
using Garneno.Config;
using Garneno.Storage.Settings;
using Garneno.Workflows.GlobalProtect;
using Microsoft.Extensions.Logging;

namespace Garneno.App.Operations;

/// <summary>
/// The file-open conductor behind <see cref="ITsfImporter"/>: dispatches by content-sniffed
/// format, extracts to a fresh temp tree, expands nested archives, and indexes the result. A
/// failed import removes its temp tree.
/// </summary>
/// <remarks>
/// After the top-level extraction the importer walks the extracted tree for container members —
/// found by content sniff, never by extension — expands each one, and recurses into anything that
/// itself turns out to be a container. Nesting depth is capped at <see cref="MaxNestedArchiveDepth"/>,
/// and each nested archive is checked against a cumulative budget of the import's entry and byte
/// caps; an archive that would overrun it, or that fails, is skipped and reported.
/// </remarks>
public sealed partial class TsfImporter(
    TsfExtractor extractor,
    TimeProvider timeProvider,
    ILogger<TsfImporter> logger,
    IDriveSpaceProbe driveSpaceProbe,
    ISettingsStore? settingsStore = null) : ITsfImporter
{
    /// <summary>
    /// The injected settings store, held so the best-effort text admission cap is read fresh per
    /// import through <see cref="ResolveTextAdmissionCapBytesAsync"/>. <see langword="null"/> when
    /// the importer is constructed without one.
    /// </summary>
    internal ISettingsStore? SettingsStoreForGuards { get; } = settingsStore;

    /// <summary>Default ceiling for admitting a sniffed-text file (200 MiB).</summary>
    internal const long MaxBestEffortTextAdmissionBytes = 200L * 1024L * 1024L;

    /// <summary>Deepest container nesting expanded; past it the member is reported as too deep.</summary>
    internal const int MaxNestedArchiveDepth = 3;

    /// <summary>Attempts at moving a nested archive aside before giving up.</summary>
    private const int NestedMoveAttempts = 5;

    /// <summary>
    /// The copy buffer's size for layered-gzip decompression; kept below the large-object-heap
    /// threshold so the buffer stays on the ordinary heap.
    /// </summary>
    private const int StagingCopyBufferBytes = 80 * 1024;

    /// <summary>
    /// Test hook firing at each nested-archive staging step — <c>(step, openPath)</c>.
    /// </summary>
    internal static readonly AsyncLocal<Action<NestedArchiveStep, string>?> NestedArchiveStepHookForTests = new();

    /// <summary>Step names handed to <see cref="NestedArchiveStepHookForTests"/>.</summary>
    internal enum NestedArchiveStep
    {
        /// <summary>Before a member's file is moved aside; open path = source.</summary>
        MoveAside,

        /// <summary>Before a member's expansion folder is created; open path = source.</summary>
        CreateFolder,
    }

    private readonly TsfExtractor _extractor = extractor;
    private readonly System.TimeProvider _timeProvider = timeProvider;
    private readonly ILogger<TsfImporter> _logger = logger;
    private readonly IDriveSpaceProbe _driveSpaceProbe = driveSpaceProbe;

    /// <summary>
    /// Best-effort text admission ceiling used when no settings store is wired.
    /// </summary>
    internal long BestEffortTextAdmissionCapBytes { get; init; } = MaxBestEffortTextAdmissionBytes;

    /// <summary>
    /// The effective best-effort text admission ceiling: read fresh from the persisted setting per
    /// import and converted MiB → bytes. With no settings store wired it returns
    /// <see cref="BestEffortTextAdmissionCapBytes"/>.
    /// </summary>
    private async Task<long> ResolveTextAdmissionCapBytesAsync(CancellationToken ct)
    {
        if (SettingsStoreForGuards is null)
        {
            return BestEffortTextAdmissionCapBytes;
        }

        // The setting is loaded on every import, so a changed value takes effect on the next file
        // opened.
        var settings = await SettingsStoreForGuards.LoadAsync(ct).ConfigureAwait(false);
        return TextAdmissionCapMibToBytes(settings.BestEffortTextAdmissionCapMib);
    }

    /// <summary>
    /// Converts the persisted MiB setting to the byte ceiling the admission check compares file
    /// sizes against. A value of zero or below means no ceiling.
    /// </summary>
    internal static long TextAdmissionCapMibToBytes(int capMib)
    {
        if (capMib > 0)
        {
            // The multiplication is done in long, so large MiB settings do not overflow int. For
            // example, 200 MiB gives 209,715,200 bytes.
            return capMib * 1024L * 1024L;
        }

        // Zero or a negative setting turns the ceiling off rather than admitting nothing.
        return long.MaxValue;
    }

    /// <summary>Quarantined temp trees still to delete at process exit.</summary>
    private static readonly ConcurrentQueue<string> PendingQuarantine = new();

    private static int _quarantineSweepRegistered;

    /// <summary>Stage weighting for the overall progress percentage.</summary>
    public static readonly StageWeightTable<TsfImportStage> DefaultStageWeights = new(
        orderedStages: [TsfImportStage.Verifying, TsfImportStage.Extracting, TsfImportStage.Indexing],
        weights: new Dictionary<TsfImportStage, double>
        {
            [TsfImportStage.Verifying] = 1.0,
            [TsfImportStage.Extracting] = 90.0,
            [TsfImportStage.Indexing] = 9.0,
        });

    /// <summary>Log-like extensions, plus the typical `.json`/`.csv` shapes.</summary>
    private static readonly HashSet<string> LogExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".log", ".txt", ".out", ".err", ".trace", ".json", ".jsonl", ".ndjson", ".csv", ".tsv",
        ".evtx", ".pcap", ".pcapng", ".cap", ".pml",
        ".gz", ".bz2", ".zst",
    };

    /// <inheritdoc />
    /// <remarks>
    /// Dispatches on the content sniff, never the extension list: a zip container (or an
    /// unrecognised file named <c>.zip</c>) goes to the zip reader, everything else to the tar-gzip
    /// reader. 7-Zip and RAR containers are refused up front with the format named.
    /// </remarks>
    public async Task<TsfImportResult> ImportAsync(
        string tsfPath,
        TsfExtractOptions? options = null,
        IProgress<OperationProgress<TsfImportStage>>? progress = null,
        CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(tsfPath);
        // One wrapper for the whole stage schedule, so both container readers report through it.
        progress = progress is null ? null : new MonotonicProgress<TsfImportStage>(progress);

        ct.ThrowIfCancellationRequested();

        var sniff = await ArchiveFormatSniffer.SniffAsync(tsfPath, ct).ConfigureAwait(false);
        // 7-Zip and RAR are refused before a temp folder is created, so nothing has to be cleaned
        // up.
        if (sniff is SniffedArchiveFormat.SevenZip or SniffedArchiveFormat.Rar)
        {
            throw new InvalidDataException(
                $"'{Path.GetFileName(tsfPath)}' is a {ArchiveFormatSniffer.GetDisplayName(sniff)} archive — " +
                "Garneno can't extract this format. Supported archives: .zip, .tgz / .tar.gz, .tar.");
        }

        // A file the sniffer cannot identify goes to the zip reader only when it is named .zip.
        // Everything else falls through to the tar-gzip reader, which reports its own errors.
        return sniff == SniffedArchiveFormat.Zip ||
            (sniff == SniffedArchiveFormat.Unknown && IsZipExtension(tsfPath))
            ? await ImportZipAsync(tsfPath, options, progress, ct).ConfigureAwait(false)
            : await ImportTarGzipAsync(tsfPath, options, progress, ct).ConfigureAwait(false);
    }

    private static bool IsZipExtension(string path) =>
        path.EndsWith(".zip", StringComparison.OrdinalIgnoreCase);

    /// <summary>Content-sniffed tar-gzip container.</summary>
    private async Task<TsfImportResult> ImportTarGzipAsync(
        string tsfPath,
        TsfExtractOptions? options,
        IProgress<OperationProgress<TsfImportStage>>? progress,
        CancellationToken ct)
    {
        var startTimestamp = _timeProvider.GetTimestamp();

        ct.ThrowIfCancellationRequested();

        var tempDir = CreateTempDirectory(tsfPath);
        var success = false;
        try
        {
            // Two Verifying reports bracket the stage, so the monotonic wrapper sees it start and
            // finish before Extracting.
            ReportStage(progress, startTimestamp, TsfImportStage.Verifying, 0, Path.GetFileName(tsfPath), 0, 0, 0, 0);
            ReportStage(progress, startTimestamp, TsfImportStage.Verifying, 100, Path.GetFileName(tsfPath), 0, 0, 0, 0);

            var extractionProgress = progress is null
                ? null
                : new SynchronousProgress<TsfExtractProgress>(p =>
                {
                    // A zero total gives 0% rather than a division by zero.
                    var stagePercent = p.ArchiveBytesTotal > 0
                        ? 100.0 * p.ArchiveBytesRead / p.ArchiveBytesTotal
                        : 0;
                    ReportStage(
                        progress,
                        startTimestamp,
                        TsfImportStage.Extracting,
                        stagePercent,
                        p.CurrentEntry,
                        p.ArchiveBytesRead,
                        p.ArchiveBytesTotal,
                        p.FilesExtracted,
                        filesTotal: 0);
                });
            var tarExtraction = await _extractor.ExtractWithDropsAsync(
                tsfPath,
                tempDir,
                options,
                extractionProgress,
                ct)
                .ConfigureAwait(false);

            var nested = await ExpandNestedArchivesAsync(
                tarExtraction.Index,
                new TopLevelWork(tarExtraction.FilesWritten, tarExtraction.BytesWritten),
                tsfPath,
                options ?? new TsfExtractOptions(),
                progress,
                startTimestamp,
                ct).ConfigureAwait(false);

            var (logFilePaths, dumpFilePaths, configFilePaths, skippedFiles, admittedFiles) =
                await IndexAndFilterLogsAsync(nested.Index, progress, startTimestamp, ct).ConfigureAwait(false);
            // Extractor drops are appended after classification, so they are not re-sniffed or
            // admitted as text.
            skippedFiles.AddRange(tarExtraction.Drops.Select(ToSkippedFile));
            skippedFiles.AddRange(nested.Skipped);

            var archiveName = Path.GetFileName(tsfPath);
            LogImportComplete(tsfPath, nested.Index.Count, logFilePaths.Count);
            // success is set only after every step has succeeded. Any exception before it makes
            // the finally block delete the temp tree.
            success = true;
            return new TsfImportResult(
                tsfPath,
                archiveName,
                tempDir,
                logFilePaths)
            {
                DumpFilePaths = dumpFilePaths,
                ConfigFilePaths = configFilePaths,
                SkippedFiles = skippedFiles,
                AdmittedFiles = admittedFiles,
                NestedArchives = nested.Expanded,
            };
        }
        finally
        {
            // Cleanup on failure runs even on cancellation, and it is not itself cancellable.
            if (!success)
            {
                // A failed import leaves no temp tree behind.
                await TryDeleteTempDirectoryAsync(tempDir).ConfigureAwait(false);
            }
        }
    }

    private async Task<TsfImportResult> ImportZipAsync(
        string zipPath,
        TsfExtractOptions? options,
        IProgress<OperationProgress<TsfImportStage>>? progress,
        CancellationToken ct)
    {
        var startTimestamp = _timeProvider.GetTimestamp();

        ct.ThrowIfCancellationRequested();

        var tempDir = CreateTempDirectory(zipPath);
        var success = false;
        var caps = options ?? new TsfExtractOptions();
        try
        {
            ReportStage(
                progress,
                startTimestamp,
                TsfImportStage.Verifying,
                100,
                Path.GetFileName(zipPath),
                0,
                0,
                0,
                0);

            var (entryIndex, extractionDrops, filesWritten, extractedByteStreamBytes) =
                await ExtractZipEntriesAsync(zipPath, tempDir, caps, progress, startTimestamp, ct).ConfigureAwait(false);

            // The extractor returns its map's contents in unspecified order; sort for a stable index.
            entryIndex.Sort(static (a, b) => string.CompareOrdinal(a.RelativePath, b.RelativePath));

            var nested = await ExpandNestedArchivesAsync(
                entryIndex,
                new TopLevelWork(filesWritten, extractedByteStreamBytes),
                zipPath,
                caps,
                progress,
                startTimestamp,
                ct).ConfigureAwait(false);

            var (logFilePaths, dumpFilePaths, configFilePaths, skippedFiles, admittedFiles) =
                await IndexAndFilterLogsAsync(nested.Index, progress, startTimestamp, ct).ConfigureAwait(false);
            skippedFiles.AddRange(extractionDrops);
            skippedFiles.AddRange(nested.Skipped);

            var archiveName = Path.GetFileName(zipPath);
            LogImportComplete(zipPath, nested.Index.Count, logFilePaths.Count);
            success = true;
            return new TsfImportResult(
                zipPath,
                archiveName,
                tempDir,
                logFilePaths)
            {
                DumpFilePaths = dumpFilePaths,
                ConfigFilePaths = configFilePaths,
                SkippedFiles = skippedFiles,
                AdmittedFiles = admittedFiles,
                NestedArchives = nested.Expanded,
            };
        }
        finally
        {
            if (!success)
            {
                // A failed import leaves no temp tree behind.
                await TryDeleteTempDirectoryAsync(tempDir).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Checks a zip's aggregate entry count and declared size against the caps (and, in disk-aware
    /// mode, against free space) before writing anything, then extracts each entry — indexing it
    /// with relative and absolute paths, size and modification time.
    /// </summary>
    /// <remarks>
    /// Folder entries are not indexed. Entries with an unsafe or unusable name, NetScaler
    /// performance-history binaries, encrypted entries and (outside disk-aware mode) oversize
    /// entries are skipped with a reason. An entry whose data cannot be read or written is removed
    /// and skipped while the rest of the archive extracts. In disk-aware mode free space is
    /// re-checked periodically during extraction.
    /// </remarks>
    private async Task<(List<TsfIndexEntry> Entries, List<SkippedFile> Drops, int FilesWritten, long ExtractedByteStreamBytes)> ExtractZipEntriesAsync(
        string zipPath,
        string destinationDirectory,
        TsfExtractOptions caps,
        IProgress<OperationProgress<TsfImportStage>>? progress,
        long startTimestamp,
        CancellationToken ct)
    {
        await using var archiveStream = new FileStream(zipPath, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, useAsync: true);
        await using var archive = new ZipArchive(archiveStream, ZipArchiveMode.Read, leaveOpen: false);

        var diskAware = caps.SizeGuard == ArchiveSizeGuardMode.DiskAware;
        long totalBytes = 0;
        var entryCount = 0;
        foreach (var entry in archive.Entries)
        {
            // Entries with an empty Name are folder entries. They are left out of both the budget
            // count and extraction, so they never consume the entry cap.
            if (string.IsNullOrEmpty(entry.Name))
            {
                continue;
            }

            // In disk-aware mode a single bomb-shaped entry aborts the whole archive before
            // anything is written.
            if (diskAware && ArchiveDiskGuard.IsBombShaped(entry.Length, entry.CompressedLength, caps))
            {
                throw ArchiveDiskGuard.CreateBombShapeError(entry.FullName, entry.Length, entry.CompressedLength);
            }

            totalBytes += entry.Length;
            entryCount++;
        }

        // The budgets are checked on the declared totals before extraction, so an over-budget
        // archive writes nothing.
        if (caps.EntryBudget is { } entryBudget && entryCount > entryBudget)
        {
            throw ArchiveDiskGuard.CreateEntryBudgetError(entryBudget);
        }

        if (caps.ByteBudget is { } byteBudget && totalBytes > byteBudget)
        {
            throw ArchiveDiskGuard.CreateByteBudgetError(byteBudget);
        }

        if (entryCount > caps.MaxEntryCount)
        {
            throw ArchiveDiskGuard.CreateEntryCountError(entryCount, caps.MaxEntryCount);
        }

        var recheckSpace = true;
        long reserveBytes = 0;
        if (diskAware)
        {
            var space = TryProbeSpace(destinationDirectory);
            // A failed initial probe turns off the later re-checks too, so a volume that cannot be
            // probed does not fail the import.
            recheckSpace = space.HasValue;
            if (space is { } info)
            {
                reserveBytes = ArchiveDiskGuard.ComputeReserveBytes(info);
                // Fits compares the declared uncompressed total with free space, so the refusal
                // comes before any entry is written.
                if (!ArchiveDiskGuard.Fits(totalBytes, info))
                {
                    throw ArchiveDiskGuard.CreateInsufficientSpaceError(totalBytes, info, reserveBytes, destinationDirectory);
                }
            }
        }
        else if (totalBytes > caps.MaxTotalSizeBytes)
        {
            throw new ArchiveGuardException(
                string.Create(CultureInfo.InvariantCulture, $"Zip extraction aborted: total uncompressed size {totalBytes:N0} bytes exceeds cap {caps.MaxTotalSizeBytes:N0} bytes."),
                ArchiveGuardKind.TotalUncompressedSizeExceeded);
        }

        // Encrypted entries come from a separate scan of the file. Membership is by exact
        // FullName, matching the entry names below.
        var encryptedEntries = new HashSet<string>(
            await ZipEncryptedEntryScanner.ScanAsync(zipPath, ct).ConfigureAwait(false),
            StringComparer.Ordinal);
        var folder = new ArchiveExtractionFolder(destinationDirectory);
        var index = new Dictionary<string, TsfIndexEntry>(entryCount, StringComparer.Ordinal);
        var drops = new List<SkippedFile>();
        long bytesExtracted = 0;
        long sinceProbe = 0;
        var filesWritten = 0;

        foreach (var entry in archive.Entries)
        {
            ct.ThrowIfCancellationRequested();
            if (string.IsNullOrEmpty(entry.Name))
            {
                continue;
            }

            // Placement resolves the entry's destination under the extraction folder and may
            // refuse it. Refused entries are recorded with their declared length.
            var placement = folder.PlaceEntry(entry.FullName);
            var relativePath = placement.RelativePath;
            if (placement.Refusal is { } placementRefusal)
            {
                LogRefusal(placementRefusal, entry.FullName);
                drops.Add(ToSkippedFile(relativePath, placementRefusal, entry.Length));
                continue;
            }

            if (NetScalerNewnslogRecognizer.IsPerformanceHistoryPath(relativePath))
            {
                LogSkippedNetScalerCounter(relativePath, entry.Length);
                drops.Add(new SkippedFile(relativePath, SkipReason.NetScalerPerformanceCounter, entry.Length, ExtractedPath: null));
                continue;
            }

            if (encryptedEntries.Contains(entry.FullName))
            {
                LogSkippedEncryptedEntry(relativePath, entry.Length);
                drops.Add(new SkippedFile(relativePath, SkipReason.EncryptedEntry, entry.Length, ExtractedPath: null));
                continue;
            }

            // The per-file cap applies only under fixed caps. Disk-aware mode relies on the
            // bomb-shape and free-space checks instead.
            if (!diskAware && entry.Length > caps.MaxFileSizeBytes)
            {
                LogSkippedOversizedEntry(relativePath, entry.Length, caps.MaxFileSizeBytes);
                drops.Add(new SkippedFile(relativePath, SkipReason.OversizeEntry, entry.Length, ExtractedPath: null));
                continue;
            }

            var destinationPath = placement.FullPath;
            var output = folder.TryCreate(placement, out var createRefusal);
            if (output is null)
            {
                LogRefusal(createRefusal, entry.FullName);
                drops.Add(ToSkippedFile(relativePath, createRefusal, entry.Length));
                continue;
            }

            try
            {
                await using (output)
                {
                    await using var entryStream = await entry.OpenAsync(ct).ConfigureAwait(false);
                    // The file is counted before the copy, so a failed write still shows in the
                    // meter's file count.
                    caps.WriteMeter?.RecordFileCreated();
                    // When a write meter is present, the copy goes through its tracking wrapper so
                    // that every byte is metered.
                    await using var destination = caps.WriteMeter?.Track(output) ?? output;
                    await entryStream.CopyToAsync(destination, ct).ConfigureAwait(false);
                }
            }
            catch (Exception ex) when (ex is InvalidDataException or NotSupportedException)
            {
                LogSkippedUnreadableEntry(relativePath, entry.Length, ex.Message);
                TryDeletePartialExtraction(destinationPath);
                // The placement is released so a later entry can reuse the name.
                folder.Forget(placement);
                index.Remove(destinationPath);
                drops.Add(new SkippedFile(relativePath, SkipReason.UnreadableEntry, entry.Length, ExtractedPath: null));
                continue;
            }
            catch (ArchiveEntryWriteException ex)
            {
                var writeRefusal = ArchiveExtractionFolder.DescribeWriteFailure(ex);
                LogRefusal(writeRefusal, entry.FullName);
                TryDeletePartialExtraction(destinationPath);
                folder.Forget(placement);
                index.Remove(destinationPath);
                drops.Add(ToSkippedFile(relativePath, writeRefusal, entry.Length));
                continue;
            }

            // Commit happens only after the data is fully written, so a failed entry never keeps
            // its placement.
            folder.Commit(placement);
            bytesExtracted += entry.Length;
            filesWritten++;

            if (diskAware && recheckSpace)
            {
                // The byte counter uses declared entry lengths, not bytes actually written.
                sinceProbe += entry.Length;
                if (sinceProbe >= caps.FreeSpaceRecheckIntervalBytes)
                {
                    sinceProbe = 0;
                    var recheck = TryProbeSpace(destinationDirectory);
                    if (recheck is null)
                    {
                        recheckSpace = false;
                    }
                    else if (recheck.Value.AvailableFreeSpaceBytes <= reserveBytes)
                    {
                        throw ArchiveDiskGuard.CreateMarginExhaustedError(recheck.Value, reserveBytes, destinationDirectory);
                    }
                }
            }

            // A zip entry with no timestamp reads as MinValue; the current time stands in so the
            // index never carries MinValue.
            var lastWriteTime = entry.LastWriteTime == DateTimeOffset.MinValue
                ? DateTimeOffset.UtcNow
                : entry.LastWriteTime.ToUniversalTime();
            index[destinationPath] = new TsfIndexEntry(relativePath, destinationPath, entry.Length, lastWriteTime);

            // An archive of only empty files counts as 100% done rather than dividing by zero.
            var stagePercent = totalBytes > 0 ? 100.0 * bytesExtracted / totalBytes : 100.0;
            ReportStage(progress, startTimestamp, TsfImportStage.Extracting, stagePercent, relativePath, bytesExtracted, totalBytes, filesWritten, entryCount);
        }

        ReportStage(progress, startTimestamp, TsfImportStage.Extracting, 100.0, string.Empty, totalBytes, totalBytes, filesWritten, entryCount);
        // ExtractedByteStreamBytes is the sum of declared lengths of written entries. The nested
        // ledger is seeded from it.
        return (index.Values.ToList(), drops, filesWritten, bytesExtracted);
    }

    /// <summary>
    /// Folds one extractor <see cref="TsfExtractionDrop"/> down to the <see cref="SkippedFile"/> the
    /// skip ledger carries.
    /// </summary>
    private static SkippedFile ToSkippedFile(TsfExtractionDrop drop) =>
        new(
            drop.RelativePath,
            ToSkipReason(drop.Reason),
            drop.SizeBytes,
            ExtractedPath: null)
        {
            Detail = drop.Detail,
            RelatedPath = drop.RelatedPath,
        };

    /// <summary>
    /// Folds one <see cref="ArchiveEntryRefusal"/> down to the <see cref="SkippedFile"/> the skip
    /// ledger carries.
    /// </summary>
    private static SkippedFile ToSkippedFile(string relativePath, ArchiveEntryRefusal refusal, long sizeBytes) =>
        new(
            TsfExtractor.ToDisplayablePath(relativePath),
            ToSkipReason(refusal.Reason),
            sizeBytes,
            ExtractedPath: null)
        {
            Detail = refusal.Detail,
            RelatedPath = refusal.RelatedPath,
        };

    /// <summary>Translates the extractor's refusal reasons onto the skip ledger's vocabulary.</summary>
    internal static SkipReason ToSkipReason(TsfExtractionDropReason reason) => reason switch
    {
        TsfExtractionDropReason.UnsafePath => SkipReason.UnsafePath,
        TsfExtractionDropReason.OversizeEntry => SkipReason.OversizeEntry,
        TsfExtractionDropReason.NetScalerPerformanceCounter => SkipReason.NetScalerPerformanceCounter,
        TsfExtractionDropReason.NameUnusableHere => SkipReason.NameUnusableHere,
        TsfExtractionDropReason.NameCaseCollision => SkipReason.NameCaseCollision,
        TsfExtractionDropReason.FileNamedLikeAFolder => SkipReason.FileNamedLikeAFolder,
        TsfExtractionDropReason.FolderNamedLikeAFile => SkipReason.FolderNamedLikeAFile,
        TsfExtractionDropReason.EntryWriteFailed => SkipReason.EntryWriteFailed,
        _ => throw new System.ArgumentOutOfRangeException(nameof(reason), reason,
            "An extractor refusal with no skip reason."),
    };

    /// <summary>Logs a per-entry refusal with the log line matching its reason.</summary>
    private void LogRefusal(ArchiveEntryRefusal refusal, string entryName)
    {
        if (refusal.Reason == TsfExtractionDropReason.UnsafePath)
        {
            LogSkippedUnsafePath(entryName);
            return;
        }

        if (refusal.Reason == TsfExtractionDropReason.NameUnusableHere)
        {
            LogSkippedUnusableName(refusal.Failure, entryName, refusal.Detail ?? string.Empty);
            return;
        }

        LogSkippedEntryNotWritten(refusal.Failure, entryName, refusal.Reason, refusal.Detail ?? refusal.RelatedPath ?? string.Empty);
    }

    /// <summary>
    /// Probes free space under <paramref name="destinationDirectory"/>; <see langword="null"/> (and
    /// a logged warning) when the probe fails.
    /// </summary>
    private DriveSpaceInfo? TryProbeSpace(string destinationDirectory)
    {
        try
        {
            return _driveSpaceProbe.GetSpace(destinationDirectory);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            LogDiskProbeFailed(destinationDirectory, ex.Message);
            return null;
        }
    }

    /// <summary>Per-entry drop log for the unsafe-path refusal.</summary>
    [LoggerMessage(
        Level = LogLevel.Warning,
        Message = "Skipping zip entry '{EntryName}': unsafe path — rooted (a Windows device path included), a '..' segment, a Windows segment of only dots and spaces, or a destination outside the extraction folder (zip-slip defence).")]
    private partial void LogSkippedUnsafePath(string entryName);

    /// <summary>
    /// Per-entry drop log for a name the destination volume cannot hold.
    /// </summary>
    [LoggerMessage(
        Level = LogLevel.Warning,
        Message = "Skipping zip entry '{EntryName}': the name can't be used for a file on this computer ({Rule}).")]
    private partial void LogSkippedUnusableName(Exception exception, string entryName, string rule);

    /// <summary>
    /// Per-entry drop log for every other refusal — a name collision or a failed write; the rest
    /// of the archive continues.
    /// </summary>
    [LoggerMessage(
        Level = LogLevel.Warning,
        Message = "Skipping zip entry '{EntryName}': not written ({Reason}: {Detail}); the rest of the archive continues.")]
    private partial void LogSkippedEntryNotWritten(
        Exception exception,
        string entryName,
        TsfExtractionDropReason reason,
        string detail);

    /// <summary>Per-entry drop log for the per-file cap refusal.</summary>
    [LoggerMessage(
        Level = LogLevel.Warning,
        Message = "Skipping zip entry '{RelativePath}': size {SizeBytes:N0} bytes exceeds per-file cap {CapBytes:N0} bytes.")]
    private partial void LogSkippedOversizedEntry(string relativePath, long sizeBytes, long capBytes);

    /// <summary>
    /// The disk-space probe failed; the disk-aware free-space check is skipped and extraction
    /// continues.
    /// </summary>
    [LoggerMessage(
        EventId = 40,
        Level = LogLevel.Warning,
        Message = "Disk-space probe failed for '{Destination}' — skipping the disk-aware free-space check and continuing extraction: {Reason}")]
    private partial void LogDiskProbeFailed(string destination, string reason);

    /// <summary>
    /// Per-entry drop log for a NetScaler <c>newnslog</c> performance-history binary, declined on
    /// its name before anything is written.
    /// </summary>
    [LoggerMessage(
        Level = LogLevel.Information,
        Message = "Skipping zip entry '{RelativePath}' ({SizeBytes:N0} bytes): NetScaler newnslog performance-history binary — member-level preselection (#1004), never written to temp.")]
    private partial void LogSkippedNetScalerCounter(string relativePath, long sizeBytes);

    /// <summary>
    /// Drop log for an entry the archive marks as encrypted (password-protected); never written.
    /// </summary>
    [LoggerMessage(
        Level = LogLevel.Warning,
        Message = "Skipping zip entry '{RelativePath}' ({SizeBytes:N0} bytes): the central directory marks it encrypted (password-protected) — never written to temp; the rest of the archive continues.")]
    private partial void LogSkippedEncryptedEntry(string relativePath, long sizeBytes);

    /// <summary>
    /// Per-entry drop log for an entry whose data could not be read; the rest of the archive
    /// continues.
    /// </summary>
    [LoggerMessage(
        Level = LogLevel.Warning,
        Message = "Skipping zip entry '{RelativePath}' ({SizeBytes:N0} bytes): its data could not be read — {Reason}. The rest of the archive continues.")]
    private partial void LogSkippedUnreadableEntry(string relativePath, long sizeBytes, string reason);

    /// <summary>
    /// Best-effort removal of a partially extracted file; the file may already be absent.
    /// </summary>
    private static void TryDeletePartialExtraction(string destinationPath)
    {
        try
        {
            IOFile.Delete(destinationPath);
        }
        catch (IOException)
        {
            // The partial may be absent or locked; the temp tree is removed later anyway.
        }
        catch (UnauthorizedAccessException)
        {
            // Same as above.
        }
    }

    /// <summary>
    /// Emits one progress event with the overall percentage and estimated time remaining.
    /// </summary>
    private void ReportStage(
        IProgress<OperationProgress<TsfImportStage>>? sink,
        long startTimestamp,
        TsfImportStage stage,
        double stagePercent,
        string currentItem,
        long bytesProcessed,
        long bytesTotal,
        int filesProcessed,
        int filesTotal)
    {
        if (sink is null)
        {
            return;
        }

        var elapsed = _timeProvider.GetElapsedTime(startTimestamp);
        var overall = DefaultStageWeights.ComputeOverallPercent(stage, stagePercent);
        var eta = EtaCalculator.Estimate(elapsed, overall);
        sink.Report(new OperationProgress<TsfImportStage>(
            stage,
            currentItem,
            bytesProcessed,
            bytesTotal,
            filesProcessed,
            filesTotal,
            overall,
            elapsed,
            eta));
    }

    /// <summary>Creates a fresh, uniquely named temp folder for one import.</summary>
    private static string CreateTempDirectory(string tsfPath)
    {
        var archiveName = Path.GetFileNameWithoutExtension(tsfPath);
        var folderName = $"garneno-tsf-{archiveName}-{Guid.NewGuid():N}";
        var tempDir = Path.Combine(Path.GetTempPath(), folderName);
        Directory.CreateDirectory(tempDir);
        return tempDir;
    }

    /// <summary>
    /// Deletes a temp tree, retrying with a backoff; a tree that still cannot be deleted is
    /// quarantined.
    /// </summary>
    private async Task TryDeleteTempDirectoryAsync(string tempDir)
    {
        // Up to 5 attempts with delays of 25, 50, 100 and 200 ms. The last failure quarantines
        // instead of retrying.
        for (var attempt = 1; attempt <= 5; attempt++)
        {
            try
            {
                if (!Directory.Exists(tempDir))
                {
                    return;
                }

                Directory.Delete(tempDir, recursive: true);
                // Deletion is confirmed by checking again. A delete that returns while the folder
                // remains leads to another attempt.
                if (!Directory.Exists(tempDir))
                {
                    return;
                }
            }
            catch (IOException ex) when (attempt < 5)
            {
                LogTempDirDeleteRetry(tempDir, attempt, ex.Message);
            }
            catch (UnauthorizedAccessException ex) when (attempt < 5)
            {
                LogTempDirDeleteRetry(tempDir, attempt, ex.Message);
            }
            catch (IOException ex)
            {
                LogTempDirDeleteRetry(tempDir, attempt, ex.Message);
                QuarantineTempDirectory(tempDir);
                return;
            }
            catch (UnauthorizedAccessException ex)
            {
                LogTempDirDeleteRetry(tempDir, attempt, ex.Message);
                QuarantineTempDirectory(tempDir);
                return;
            }

            // CancellationToken.None keeps the cleanup backoff running after the import itself was
            // cancelled.
            await Task.Delay(TimeSpan.FromMilliseconds(25 * (1 << (attempt - 1))), _timeProvider, CancellationToken.None).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Renames a stubborn temp tree to a quarantine name and tries to delete it; what still
    /// cannot be deleted is swept at process exit.
    /// </summary>
    private void QuarantineTempDirectory(string tempDir)
    {
        try
        {
            if (!Directory.Exists(tempDir))
            {
                return;
            }

            var parent = Path.GetDirectoryName(tempDir);
            // The dot-prefixed name with a fresh GUID frees the original path at once and cannot
            // clash with another import's folder.
            var quarantineName = string.Create(CultureInfo.InvariantCulture, $".garneno-tsf-del-{Guid.NewGuid():N}");
            var quarantinePath = parent is null ? quarantineName : Path.Combine(parent, quarantineName);
            // If the move itself fails, the outer catch logs it and the tree stays under its
            // original name.
            Directory.Move(tempDir, quarantinePath);
            try
            {
                Directory.Delete(quarantinePath, recursive: true);
            }
            catch (IOException)
            {
                ScheduleQuarantineSweep(quarantinePath);
            }
            catch (UnauthorizedAccessException)
            {
                ScheduleQuarantineSweep(quarantinePath);
            }
        }
        catch (IOException ex)
        {
            LogTempDirDeleteFailed(ex, tempDir, ex.Message);
        }
        catch (UnauthorizedAccessException ex)
        {
            LogTempDirDeleteFailed(ex, tempDir, ex.Message);
        }
    }

    private static void ScheduleQuarantineSweep(string quarantinePath)
    {
        PendingQuarantine.Enqueue(quarantinePath);
        // Only the first caller registers the exit handler. Later quarantines just join the queue
        // it drains.
        if (Interlocked.Exchange(ref _quarantineSweepRegistered, 1) == 0)
        {
            AppDomain.CurrentDomain.ProcessExit += (_, _) => DrainQuarantine();
        }
    }

    private static void DrainQuarantine()
    {
        // Draining at exit is best effort. A path that still cannot be deleted is dropped, not
        // re-queued.
        while (PendingQuarantine.TryDequeue(out var path))
        {
            try
            {
                if (Directory.Exists(path))
                {
                    Directory.Delete(path, recursive: true);
                }
            }
            catch (IOException)
            {
                // Best effort at exit.
            }
            catch (UnauthorizedAccessException)
            {
                // Best effort at exit.
            }
        }
    }

    /// <summary>
    /// Routes each extracted file to the dump, configuration-export or log list, and records the
    /// rest as skipped — admitting unrecognised files whose content sniffs as text within the
    /// admission ceiling.
    /// </summary>
    private async Task<(List<string> LogFilePaths, List<string> DumpFilePaths, List<string> ConfigFilePaths, List<SkippedFile> SkippedFiles, List<AdmittedFile> AdmittedFiles)> IndexAndFilterLogsAsync(
        IReadOnlyList<TsfIndexEntry> index,
        IProgress<OperationProgress<TsfImportStage>>? progress,
        long startTimestamp,
        CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();

        var admissionCapBytes = await ResolveTextAdmissionCapBytesAsync(ct).ConfigureAwait(false);
        var logFilePaths = new List<string>(index.Count);
        var dumpFilePaths = new List<string>();
        var configFilePaths = new List<string>();
        var skippedFiles = new List<SkippedFile>();
        var admittedFiles = new List<AdmittedFile>();
        for (var i = 0; i < index.Count; i++)
        {
            var entry = index[i];
            // Dumps are picked by extension first, so a dump never goes through the text sniff or
            // the XML check.
            if (SessionLoadCoordinator.HasDumpExtension(entry.RelativePath))
            {
                dumpFilePaths.Add(entry.ExtractedPath);
            }
            else if (await IsPanConfigXmlAsync(entry.RelativePath, entry.ExtractedPath, ct).ConfigureAwait(false))
            {
                configFilePaths.Add(entry.ExtractedPath);
            }
            else if (!IsNestedArchivePath(entry.RelativePath) && IsLogLike(entry.RelativePath))
            {
                logFilePaths.Add(entry.ExtractedPath);
            }
            else
            {
                var reason = ClassifySkipReason(entry.RelativePath);
                if (ClassifyAdmissionCandidate(entry.RelativePath, reason) is { } admissionReason)
                {
                    // A candidate whose content sniffs as text within the ceiling is admitted;
                    // otherwise the sniff verdict, when there is one, replaces the name-based reason.
                    var sniffedAsText = await SniffsAsTextAsync(entry.ExtractedPath, ct).ConfigureAwait(false);
                    // Admission needs both a text verdict and a size within the ceiling. A ceiling
                    // of long.MaxValue admits any text file.
                    if (sniffedAsText == true && entry.SizeBytes <= admissionCapBytes)
                    {
                        logFilePaths.Add(entry.ExtractedPath);
                        admittedFiles.Add(new AdmittedFile(entry.RelativePath, admissionReason, entry.SizeBytes));
                    }
                    else
                    {
                        skippedFiles.Add(new SkippedFile(
                            entry.RelativePath,
                            sniffedAsText switch
                            {
                                true => SkipReason.TextExceedsSizeCap,
                                false => SkipReason.BinaryContent,
                                null => reason,
                            },
                            entry.SizeBytes,
                            entry.ExtractedPath)
                        {
                            CapBytes = admissionCapBytes,
                        });
                    }
                }
                else
                {
                    skippedFiles.Add(new SkippedFile(entry.RelativePath, reason, entry.SizeBytes, entry.ExtractedPath));
                }
            }

            // Progress is reported every 64 files and on the last one, which keeps event volume
            // low for large trees.
            if ((i & 63) == 0 || i == index.Count - 1)
            {
                var stagePercent = index.Count > 0 ? 100.0 * (i + 1) / index.Count : 100.0;
                ReportStage(
                    progress,
                    startTimestamp,
                    TsfImportStage.Indexing,
                    stagePercent,
                    entry.RelativePath,
                    bytesProcessed: 0,
                    bytesTotal: 0,
                    filesProcessed: i + 1,
                    filesTotal: index.Count);
            }
        }

        ReportStage(
            progress,
            startTimestamp,
            TsfImportStage.Indexing,
            100.0,
            "Classifying files…",
            bytesProcessed: 0,
            bytesTotal: 0,
            filesProcessed: index.Count,
            filesTotal: index.Count);
        // A second pass by content moves dumps that were named like logs out of the log list. The
        // log list is replaced only when something moved.
        var split = await SessionLoadCoordinator.SplitDumpPathsAsync(logFilePaths, ct).ConfigureAwait(false);
        if (split.DumpPaths.Count > 0)
        {
            dumpFilePaths.AddRange(split.DumpPaths);
            logFilePaths = split.RemainingPaths.ToList();
        }
        return (logFilePaths, dumpFilePaths, configFilePaths, skippedFiles, admittedFiles);
    }

    /// <summary>
    /// Whether a skipped file may be admitted by a content sniff, and under which reason;
    /// <see langword="null"/> for lock files and for refusals that a sniff cannot override.
    /// </summary>
    internal static AdmissionReason? ClassifyAdmissionCandidate(string relativePath, SkipReason reason)
    {
        ArgumentException.ThrowIfNullOrEmpty(relativePath);

        // Lock files are never admitted, whether the .lock suffix is on the raw name or on the
        // logical name after rotation stripping.
        if (relativePath.EndsWith(".lock", StringComparison.OrdinalIgnoreCase)
            || LogFileNameRecognizer.GetLogicalPath(relativePath).EndsWith(".lock", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        var extension = Path.GetExtension(relativePath);
        // Refusals decided by the extraction or by limits stay final. A text sniff can override
        // only name-based reasons.
        return reason switch
        {
            SkipReason.NestedArchiveNotExpanded
                or SkipReason.UnsafePath
                or SkipReason.OversizeEntry
                or SkipReason.NetScalerPerformanceCounter
                or SkipReason.EncryptedEntry
                or SkipReason.UnreadableEntry
                or SkipReason.NestedArchiveTooDeep
                or SkipReason.NestedArchiveFileLimit
                or SkipReason.NestedArchiveSizeLimit
                or SkipReason.NestedArchiveBombShaped
                or SkipReason.NestedArchiveInsufficientDisk
                or SkipReason.NestedArchiveUnreadable
                or SkipReason.NestedArchiveUnsupportedFormat
                or SkipReason.EmptyArchiveNamedFile
                or SkipReason.CompressedTarNotExpanded
                or SkipReason.UnsupportedCompressedFile
                or SkipReason.EntryRowsCapped
                or SkipReason.NameUnusableHere
                or SkipReason.NameCaseCollision
                or SkipReason.FileNamedLikeAFolder
                or SkipReason.FolderNamedLikeAFile
                or SkipReason.EntryWriteFailed
                or SkipReason.NestedArchiveNotMovedAside
                or SkipReason.NestedArchiveFolderNotCreated => null,
            SkipReason.XmlWithoutConfigRoot => AdmissionReason.XmlWithoutConfigRootAsText,
            _ when string.Equals(extension, ".ebl", StringComparison.OrdinalIgnoreCase)
                || string.Equals(extension, ".ubl", StringComparison.OrdinalIgnoreCase) => AdmissionReason.EdlTextList,
            _ => AdmissionReason.TextByContent,
        };
    }

    /// <summary>
    /// Sniffs whether an extracted file's (decompressed) leading bytes are probable text
    /// (<see cref="Garneno.Core.Parsing.TextContentSniffer"/>).
    /// </summary>
    /// <returns>
    /// <c>true</c>/<c>false</c> for text/binary verdicts, <c>null</c> when the bytes can't be read —
    /// the caller then keeps the filename-derived refusal reason unchanged.
    /// </returns>
    private static async Task<bool?> SniffsAsTextAsync(string extractedPath, CancellationToken ct)
    {
        // 4 KiB is the sample size the text sniffer judges.
        var buffer = new byte[4096];
        try
        {
            await using var stream = DecompressionHelper.OpenDecompressedStream(extractedPath);
            // Up to 4 KiB of decompressed data is read. A short file yields fewer bytes and is
            // judged on what it has.
            var read = await stream.ReadAtLeastAsync(buffer, buffer.Length, throwOnEndOfStream: false, ct).ConfigureAwait(false);
            // Only the bytes actually read are passed, so trailing zeros in the buffer never sway
            // the verdict.
            return TextContentSniffer.IsProbablyText(buffer.AsSpan(0, read));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>Names why a file that is not a recognised log was skipped.</summary>
    internal static SkipReason ClassifySkipReason(string relativePath)
    {
        ArgumentException.ThrowIfNullOrEmpty(relativePath);

        var logicalPath = LogFileNameRecognizer.GetLogicalPath(relativePath);
        // Any XML that reaches this point failed the config-root check, so it is reported as such.
        if (logicalPath.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
        {
            return SkipReason.XmlWithoutConfigRoot;
        }

        var extension = Path.GetExtension(logicalPath);
        if (string.Equals(extension, ".zip", StringComparison.OrdinalIgnoreCase)
            || string.Equals(extension, ".tar", StringComparison.OrdinalIgnoreCase)
            || string.Equals(extension, ".tgz", StringComparison.OrdinalIgnoreCase))
        {
            return SkipReason.NestedArchiveNotExpanded;
        }

        if (extension.Length == 0)
        {
            return SkipReason.NoExtensionUnknownName;
        }

        // A name like app.log-20240101 is reported as rotated, not as an unknown extension.
        return HasUnstrippedRotationSuffix(logicalPath)
            ? SkipReason.RotatedUnrecognized
            : SkipReason.UnrecognizedExtension;
    }

    /// <summary>
    /// Whether the file name ends in a <c>-digits</c> rotation suffix after a log extension
    /// (<c>app.log-20240101</c>).
    /// </summary>
    private static bool HasUnstrippedRotationSuffix(string relativePath)
    {
        var fileName = Path.GetFileName(relativePath);
        var dash = fileName.LastIndexOf('-');
        // A dash at position 0 or at the end leaves no base name or no digits, so the name is not
        // treated as rotated.
        if (dash <= 0 || dash == fileName.Length - 1)
        {
            return false;
        }

        for (var i = dash + 1; i < fileName.Length; i++)
        {
            if (!char.IsAsciiDigit(fileName[i]))
            {
                return false;
            }
        }

        var extension = Path.GetExtension(fileName[..dash]);
        // The extension must be longer than the bare dot, so a name like "x.-123" does not match.
        return extension.Length > 1 && LogExtensions.Contains(extension);
    }

    private static async Task<bool> IsPanConfigXmlAsync(string relativePath, string extractedPath, CancellationToken ct)
    {
        if (!LogFileNameRecognizer.GetLogicalPath(relativePath).EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var kind = await ConfigRootSniffer.SniffFileAsync(extractedPath, ct).ConfigureAwait(false);
        // Any recognised config root counts; which kind it is does not matter here.
        return kind.HasValue;
    }

    private static bool IsLogLike(string relativePath) =>
        LogFileNameRecognizer.IsLikelyLogFile(relativePath, LogExtensions);

    private static bool IsNestedArchivePath(string relativePath)
    {
        // The check uses the logical path, so a rotated name such as x.zip.1 still counts as an
        // archive name.
        var extension = Path.GetExtension(LogFileNameRecognizer.GetLogicalPath(relativePath));
        return string.Equals(extension, ".tar", StringComparison.OrdinalIgnoreCase)
            || string.Equals(extension, ".tgz", StringComparison.OrdinalIgnoreCase)
            || string.Equals(extension, ".zip", StringComparison.OrdinalIgnoreCase);
    }

    [LoggerMessage(
        Level = LogLevel.Information,
        Message = "TSF import complete: archive='{ArchivePath}', total entries={EntryCount}, log files={LogCount}.")]
    private partial void LogImportComplete(string archivePath, int entryCount, int logCount);

    [LoggerMessage(
        Level = LogLevel.Debug,
        Message = "Retrying delete of TSF temp directory '{TempDir}' (attempt {Attempt}): {Reason}")]
    private partial void LogTempDirDeleteRetry(string tempDir, int attempt, string reason);

    [LoggerMessage(
        Level = LogLevel.Warning,
        Message = "Failed to delete TSF temp directory '{TempDir}': {Reason}")]
    private partial void LogTempDirDeleteFailed(Exception ex, string tempDir, string reason);

// ───────────────────────── nested-archive expansion ─────────────────────────

    /// <summary>
    /// The top-level extraction's written files and bytes, handed to
    /// <see cref="ExpandNestedArchivesAsync"/> so the nested-expansion ledger starts from them.
    /// </summary>
    private sealed record TopLevelWork(int FilesWritten, long BytesWritten);

    /// <summary>
    /// The outcome of nested expansion: the kept index, the skipped rows, and the expanded archives.
    /// </summary>
    private sealed record NestedExpansionOutcome(
        IReadOnlyList<TsfIndexEntry> Index,
        IReadOnlyList<SkippedFile> Skipped,
        IReadOnlyList<ExpandedNestedArchive> Expanded);

    /// <summary>One nested archive's extraction: its indexed members, plus any per-entry drops.</summary>
    private sealed record NestedExtraction(
        IReadOnlyList<TsfIndexEntry> Children,
        IReadOnlyList<SkippedFile> Drops,
        int SuppressedDropCount,
        int FilesWritten);

    /// <summary>
    /// The outcome of trying to expand one nested archive: <paramref name="Expanded"/> for the
    /// evidence trail, the <paramref name="Children"/> to queue for recursion,
    /// <paramref name="Drops"/> from the nested extraction, and a <paramref name="Refusal"/> row
    /// when it was not expanded.
    /// </summary>
    private sealed record NestedExpansionAttempt(
        ExpandedNestedArchive Expanded,
        IReadOnlyList<TsfIndexEntry> Children,
        IReadOnlyList<SkippedFile> Drops,
        SkippedFile? Refusal);

    /// <summary>
    /// The cumulative budget nested archives are charged against: the import's entry cap and the
    /// expansion byte limit from <see cref="ComputeNestedExpansionByteLimit"/>, seeded with what the
    /// top-level extraction already wrote.
    /// </summary>
    private sealed class NestedExpansionLedger
    {
        private NestedExpansionLedger(int maxEntries, long maxBytes, int entries, long bytes)
        {
            MaxEntries = maxEntries;
            MaxBytes = maxBytes;
            Entries = entries;
            Bytes = bytes;
        }

        /// <summary>The cumulative entry ceiling across the import.</summary>
        public int MaxEntries { get; }

        /// <summary>The cumulative expanded-byte ceiling across the import.</summary>
        public long MaxBytes { get; }

        /// <summary>Entries already charged: the import's own, then each expanded archive's.</summary>
        public int Entries { get; private set; }

        /// <summary>Bytes already charged: the import's own extraction, then each expanded archive's extraction.</summary>
        public long Bytes { get; private set; }

        /// <summary>The entries still available.</summary>
        public int RemainingEntries => Math.Max(0, MaxEntries - Entries);

        /// <summary>The expanded bytes still available.</summary>
        public long RemainingBytes => Math.Max(0L, MaxBytes - Bytes);

        /// <summary>Bytes the expanded archives wrote in their own right.</summary>
        public long NestedBytesWritten { get; private set; }

        /// <summary>Builds the ledger for one import.</summary>
        public static NestedExpansionLedger Create(
            TsfExtractOptions caps,
            long outermostArchiveBytes,
            TopLevelWork topLevel)
        {
            // The entry ceiling is the import's per-archive entry cap, applied across the import.
            // Top-level files and bytes are charged up front, so nested archives share what is
            // left.
            return new NestedExpansionLedger(
                maxEntries: caps.MaxEntryCount,
                maxBytes: ComputeNestedExpansionByteLimit(caps, outermostArchiveBytes),
                entries: topLevel.FilesWritten,
                bytes: Math.Max(0L, topLevel.BytesWritten));
        }

        /// <summary>Charges one expanded nested archive against the remaining budget.</summary>
        public void Charge(int entries, long bytes)
        {
            Entries += entries;
            Bytes += bytes;
            // NestedBytesWritten excludes the top-level seed and feeds only the summary log line.
            NestedBytesWritten += bytes;
        }
    }

    /// <summary>
    /// The cumulative expansion byte limit. Under fixed caps it is the total-size cap; in
    /// disk-aware mode it is the outermost archive's on-disk size times
    /// <see cref="TsfExtractOptions.BombMaxCompressionRatio"/>, floored at
    /// <see cref="TsfExtractOptions.BombMinUncompressedBytes"/>.
    /// </summary>
    /// <param name="caps">The import's extraction caps.</param>
    /// <param name="outermostArchiveBytes">The top-level archive's on-disk size.</param>
    internal static long ComputeNestedExpansionByteLimit(
        TsfExtractOptions caps,
        long outermostArchiveBytes)
    {
        ArgumentNullException.ThrowIfNull(caps);

        // Under fixed caps the outer archive's size plays no part; the total-size cap alone limits
        // all expansion.
        if (caps.SizeGuard == ArchiveSizeGuardMode.FixedCaps)
        {
            return caps.MaxTotalSizeBytes;
        }

        // The ratio is floored at 1, so a zero or negative setting cannot shrink the limit below
        // the archive's own size.
        var ratio = Math.Max(1, caps.BombMaxCompressionRatio);
        // The product is guarded against overflow. For example, a 2 GiB archive with ratio 100
        // gives about 200 GiB; a size above long.MaxValue / ratio saturates at long.MaxValue.
        var ratioHeadroom = outermostArchiveBytes > long.MaxValue / ratio
            ? long.MaxValue
            : Math.Max(0, outermostArchiveBytes) * ratio;
        // The floor keeps a small outer archive from getting a near-zero budget. For example, a 1
        // KiB archive at ratio 100 still gets BombMinUncompressedBytes.
        return Math.Max(caps.BombMinUncompressedBytes, ratioHeadroom);
    }

    /// <summary>
    /// Human name for a <see cref="ContainerSniffResult"/> in the expansion log — the format plus
    /// any gzip nesting.
    /// </summary>
    internal static string DescribeContainer(ContainerSniffResult sniff)
    {
        var format = ArchiveFormatSniffer.GetDisplayName(sniff.Format);
        // For example: zip with no layers gives "zip", tar with one layer gives "tar.gz", and tar
        // with two layers gives "tar under 2 gzip layers".
        return sniff.GzipLayers switch
        {
            <= 0 => format,
            1 when sniff.Format == SniffedArchiveFormat.Tar => "tar.gz",
            1 => string.Create(CultureInfo.InvariantCulture, $"gzip-compressed {format}"),
            _ => string.Create(CultureInfo.InvariantCulture, $"{format} under {sniff.GzipLayers} gzip layers"),
        };
    }

    /// <summary>
    /// Walks the extracted tree level by level, sniffing each member's content for a container,
    /// and expands each one found — recursing into what it yields up to
    /// <see cref="MaxNestedArchiveDepth"/> levels. Empty archive-named files, unsupported formats and
    /// compressions, too-deep nesting and exhausted budgets are recorded as skipped.
    /// </summary>
    private async Task<NestedExpansionOutcome> ExpandNestedArchivesAsync(
        IReadOnlyList<TsfIndexEntry> topLevelIndex,
        TopLevelWork topLevel,
        string archivePath,
        TsfExtractOptions caps,
        IProgress<OperationProgress<TsfImportStage>>? progress,
        long startTimestamp,
        CancellationToken ct)
    {
        ReportStage(
            progress,
            startTimestamp,
            TsfImportStage.Extracting,
            100.0,
            "Checking for archives inside the archive…",
            0,
            0,
            topLevelIndex.Count,
            topLevelIndex.Count);

        var kept = new List<TsfIndexEntry>(topLevelIndex.Count);
        var skipped = new List<SkippedFile>();
        var expanded = new List<ExpandedNestedArchive>();
        var expandedPaths = new HashSet<string>(StringComparer.Ordinal);
        NestedExpansionLedger? ledger = null;
        var attempted = 0;
        IReadOnlyList<TsfIndexEntry> level = topLevelIndex;
        var depth = 1;

        while (level.Count > 0)
        {
            var sniffs = await SniffContainersAsync(level, ct).ConfigureAwait(false);
            var nextLevel = new List<TsfIndexEntry>();
            for (var i = 0; i < level.Count; i++)
            {
                ct.ThrowIfCancellationRequested();
                var entry = level[i];
                var sniff = sniffs[i];
                // A member already expanded at an earlier level is skipped, so it cannot be
                // charged or expanded twice if its path reappears.
                if (expandedPaths.Contains(entry.ExtractedPath))
                {
                    continue;
                }

                // A zero-byte file with an archive-like name is reported rather than kept. The
                // sniff gives no verdict for empty members, so it would otherwise pass silently as
                // an ordinary file.
                if (entry.SizeBytes == 0
                    && (IsNestedArchivePath(entry.RelativePath) || IsTarNamed(entry.RelativePath)))
                {
                    skipped.Add(new SkippedFile(entry.RelativePath, SkipReason.EmptyArchiveNamedFile, 0, entry.ExtractedPath));
                    continue;
                }

                if (sniff.IsUnsupportedArchive)
                {
                    skipped.Add(RefuseNested(entry, SkipReason.NestedArchiveUnsupportedFormat) with { FormatName = DescribeContainer(sniff) });
                }
                else if (sniff.IsUnsupportedCompression)
                {
                    // A tar under an unsupported compression is named as an unexpanded tar. An
                    // unsupported-compression verdict on a Rar sniff is reported as a compressed
                    // file. Any other file under an unsupported compression stays in the index as
                    // an ordinary member.
                    if (IsTarNamed(entry.RelativePath))
                    {
                        skipped.Add(RefuseNested(entry, SkipReason.CompressedTarNotExpanded) with { FormatName = sniff.CompressionName });
                    }
                    else if (sniff.Format == SniffedArchiveFormat.Rar)
                    {
                        skipped.Add(new SkippedFile(entry.RelativePath, SkipReason.UnsupportedCompressedFile, entry.SizeBytes, entry.ExtractedPath)
                        {
                            FormatName = sniff.CompressionName,
                        });
                        LogUnsupportedCompressedFile(entry.RelativePath, sniff.CompressionName ?? "unknown");
                    }
                    else
                    {
                        kept.Add(entry);
                    }
                }
                else if (!sniff.IsExpandableArchive)
                {
                    kept.Add(entry);
                }
                else if (depth > MaxNestedArchiveDepth)
                {
                    skipped.Add(RefuseNested(entry, SkipReason.NestedArchiveTooDeep) with { Limit = MaxNestedArchiveDepth });
                }
                else
                {
                    // The ledger is built only when the first expandable member shows up. An
                    // import with no nested archives never reads the outer archive's length.
                    ledger ??= NestedExpansionLedger.Create(caps, TryGetFileLength(archivePath), topLevel);
                    // Both checks run before the attempt, so a member is refused once the
                    // cumulative budget, seeded with the top-level extraction, is already spent. A
                    // member that would overrun part-way is refused later by its own extraction.
                    if (ledger.RemainingEntries <= 0)
                    {
                        skipped.Add(RefuseNested(entry, SkipReason.NestedArchiveFileLimit) with { Limit = ledger.MaxEntries });
                    }
                    else if (ledger.RemainingBytes <= 0)
                    {
                        skipped.Add(RefuseNested(entry, SkipReason.NestedArchiveSizeLimit) with { Limit = ledger.MaxBytes });
                    }
                    else
                    {
                        attempted++;
                        var attempt = await TryExpandNestedArchiveAsync(entry, sniff, caps, ledger, progress, startTimestamp, ct).ConfigureAwait(false);
                        if (attempt.Refusal is { } refusal)
                        {
                            skipped.Add(refusal);
                        }
                        else
                        {
                            // Only a successful expansion feeds the next level. Its children are
                            // sniffed on the next pass, at depth + 1.
                            expandedPaths.Add(entry.ExtractedPath);
                            expanded.Add(attempt.Expanded);
                            skipped.AddRange(attempt.Drops);
                            nextLevel.AddRange(attempt.Children);
                        }
                    }
                }
            }

            // The loop ends when a level yields no new children. Depth is capped by the too-deep
            // refusal, not by the loop condition.
            level = nextLevel;
            depth++;
        }

        // The summary is logged only when at least one nested archive was expanded or refused, so
        // plain imports stay quiet.
        var notExpanded = skipped.Count(s => s.IsUnexpandedArchive);
        if (expanded.Count > 0 || notExpanded > 0)
        {
            LogNestedExpansionSummary(
                Path.GetFileName(archivePath),
                expanded.Count,
                notExpanded,
                attempted,
                ledger?.NestedBytesWritten ?? 0L,
                ledger?.MaxBytes ?? 0L);
        }

        // Sorting ordinally restores one stable order, since members from different levels are
        // appended as each level is walked.
        kept.Sort(static (a, b) => string.CompareOrdinal(a.RelativePath, b.RelativePath));
        return new NestedExpansionOutcome(kept, skipped, expanded);
    }

    /// <summary>
    /// Expands one nested archive in place: its file is moved aside, a folder takes its name, any
    /// gzip layers are peeled into a staging file, and the archive is extracted into the folder
    /// within what is left of the import's budget. A refusal or failure rolls the member back and
    /// comes back as a refusal row.
    /// </summary>
    private async Task<NestedExpansionAttempt> TryExpandNestedArchiveAsync(
        TsfIndexEntry entry,
        ContainerSniffResult sniff,
        TsfExtractOptions caps,
        NestedExpansionLedger ledger,
        IProgress<OperationProgress<TsfImportStage>>? progress,
        long startTimestamp,
        CancellationToken ct)
    {
        var format = DescribeContainer(sniff);
        var expanded = new ExpandedNestedArchive(entry.RelativePath, format, 0, entry.SizeBytes);
        var archiveFile = entry.ExtractedPath;
        var stagedFile = archiveFile + string.Create(CultureInfo.InvariantCulture, $".{Guid.NewGuid():N}.nested");
        string? innerFile = null;
        // A batch caller's meter keeps counting nested bytes; the ledger is charged the difference.
        var meter = caps.WriteMeter ?? new ArchiveWriteMeter();
        var bytesBefore = meter.BytesWritten;

        SkippedFile Row(SkipReason reason, string? survivor, string detail) =>
            new(entry.RelativePath, reason, entry.SizeBytes, survivor) { FormatName = format, Detail = detail };

        try
        {
            await MoveFileWithRetryAsync(archiveFile, stagedFile, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            var row = Row(ClassifyMoveAsideFailure(ex), archiveFile, DescribeMoveAsideFailure(ex));
            if (row.Reason == SkipReason.NestedArchiveInsufficientDisk)
            {
                LogNestedArchiveOutOfSpaceMovingAside(ex, entry.RelativePath, row.ReasonSlug, ex.GetType().Name);
            }
            else
            {
                LogNestedArchiveNotMovedAside(ex, entry.RelativePath, row.ReasonSlug, ex.GetType().Name);
            }

            return new NestedExpansionAttempt(expanded, [], [], row);
        }

        try
        {
            NestedArchiveStepHookForTests.Value?.Invoke(NestedArchiveStep.CreateFolder, stagedFile);
            Directory.CreateDirectory(archiveFile);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            var survivor = await RollBackNestedExpansionAsync(archiveFile, stagedFile, innerFile: null, movedAside: true).ConfigureAwait(false);
            var row = Row(ClassifyFolderCreateFailure(ex), survivor, ex.Message);
            LogNestedArchiveFolderNotCreated(ex, entry.RelativePath, row.ReasonSlug, ex.GetType().Name);
            return new NestedExpansionAttempt(expanded, [], [], row);
        }

        try
        {
            var source = stagedFile;
            if (sniff.GzipLayers > 0)
            {
                innerFile = stagedFile + ".inner";
                await GunzipLayersToFileAsync(stagedFile, sniff.GzipLayers, innerFile, caps, ledger.RemainingBytes, meter, ct).ConfigureAwait(false);
                source = innerFile;
            }

            // The nested extraction gets only what is left of the import's entries and bytes.
            var nestedCaps = caps with
            {
                EntryBudget = ledger.RemainingEntries,
                ByteBudget = ledger.RemainingBytes,
                WriteMeter = meter,
            };
            var extraction = (sniff.Format == SniffedArchiveFormat.Zip
                ? await ExtractNestedZipAsync(source, archiveFile, nestedCaps, entry.RelativePath, progress, startTimestamp, ct).ConfigureAwait(false)
                : await ExtractNestedTarAsync(source, archiveFile, nestedCaps, entry.RelativePath, progress, startTimestamp, ct).ConfigureAwait(false))
                ?? throw new InvalidDataException($"'{entry.RelativePath}' yielded no extraction.");

            if (innerFile is not null)
            {
                TryDeleteStagingFile(innerFile);
            }

            TryDeleteStagingFile(stagedFile);
            if (extraction.SuppressedDropCount > 0)
            {
                LogNestedDropRowsCapped(entry.RelativePath, extraction.SuppressedDropCount);
            }

            ledger.Charge(extraction.FilesWritten, meter.BytesWritten - bytesBefore);
            LogNestedArchiveExpanded(entry.RelativePath, format, extraction.FilesWritten);
            // Members are named by their path through the outer archive, e.g. "logs.zip/app.log".
            var prefix = entry.RelativePath + "/";
            return new NestedExpansionAttempt(
                expanded with { FileCount = extraction.FilesWritten },
                [.. extraction.Children.Select(c => c with { RelativePath = prefix + c.RelativePath })],
                [.. extraction.Drops.Select(d => d with { RelativePath = prefix + d.RelativePath })],
                Refusal: null);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            var survivor = await RollBackNestedExpansionAsync(archiveFile, stagedFile, innerFile, movedAside: true).ConfigureAwait(false);
            var row = Row(ClassifyNestedExpansionFailure(ex), survivor, ex.Message);
            switch (ex)
            {
                case ArchiveGuardException:
                    LogNestedArchiveRefused(entry.RelativePath, row.ReasonSlug, ex.Message);
                    break;
                case IOException io when ArchiveDiskGuard.IsOutOfSpace(io):
                    LogNestedArchiveOutOfSpace(ex, entry.RelativePath, row.ReasonSlug, ex.GetType().Name);
                    break;
                default:
                    LogNestedArchiveFailed(ex, entry.RelativePath, row.ReasonSlug, ex.GetType().Name);
                    break;
            }

            return new NestedExpansionAttempt(expanded, [], [], row);
        }
    }

    /// <summary>Builds and logs the skip row for a nested archive that is not expanded.</summary>
    private SkippedFile RefuseNested(TsfIndexEntry entry, SkipReason reason)
    {
        var row = new SkippedFile(entry.RelativePath, reason, entry.SizeBytes, entry.ExtractedPath);
        LogNestedArchiveNotExpanded(entry.RelativePath, row.ReasonSlug);
        return row;
    }

    /// <summary>
    /// Parallel content sniff over a level's members, bounded by
    /// <see cref="PreflightProber.MaxWidth"/>. Empty members and members that cannot be read
    /// sniff as "not a container".
    /// </summary>
    private async Task<ContainerSniffResult[]> SniffContainersAsync(
        IReadOnlyList<TsfIndexEntry> entries,
        CancellationToken ct)
    {
        var results = new ContainerSniffResult[entries.Count];
        // Each worker writes only its own slot of the results array, so no locking is needed and
        // results line up with level by index.
        await Parallel.ForEachAsync(
            Enumerable.Range(0, entries.Count),
            new ParallelOptions { MaxDegreeOfParallelism = PreflightProber.MaxWidth, CancellationToken = ct },
            async (index, workerCt) =>
            {
                var entry = entries[index];
                if (entry.SizeBytes <= 0)
                {
                    // default is the "not a container" verdict. Members of zero or negative size
                    // are never opened.
                    results[index] = default;
                    return;
                }

                try
                {
                    results[index] = await ArchiveFormatSniffer.SniffContainerAsync(entry.ExtractedPath, workerCt).ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is not OperationCanceledException || !workerCt.IsCancellationRequested)
                {
                    LogNestedSniffFailed(ex, entry.RelativePath, ex.GetType().Name);
                    results[index] = default;
                }
            }).ConfigureAwait(false);
        return results;
    }

    private async Task<NestedExtraction?> ExtractNestedZipAsync(
        string zipPath,
        string destinationDirectory,
        TsfExtractOptions caps,
        string relativePath,
        IProgress<OperationProgress<TsfImportStage>>? progress,
        long startTimestamp,
        CancellationToken ct)
    {
        // Progress is relayed under the nested member's own name.
        var serialized = progress is null
            ? null
            : new SynchronousProgress<OperationProgress<TsfImportStage>>(p => ReportStage(
                progress,
                startTimestamp,
                TsfImportStage.Extracting,
                100.0,
                p.CurrentItem.Length == 0 ? relativePath : relativePath + "/" + p.CurrentItem,
                p.BytesProcessed,
                p.BytesTotal,
                p.FilesProcessed,
                p.FilesTotal));

        // The bytes figure is discarded here; nested charging uses what the caller measures.
        var (nestedIndex, nestedDrops, nestedFilesWritten, _) = await ExtractZipEntriesAsync(
            zipPath, destinationDirectory, caps, serialized, startTimestamp, ct).ConfigureAwait(false);

        return new NestedExtraction(
            nestedIndex,
            nestedDrops,
            SuppressedDropCount: 0,
            nestedFilesWritten);
    }

    private async Task<NestedExtraction?> ExtractNestedTarAsync(
        string tarPath,
        string destinationDirectory,
        TsfExtractOptions caps,
        string relativePath,
        IProgress<OperationProgress<TsfImportStage>>? progress,
        long startTimestamp,
        CancellationToken ct)
    {
        var serialized = progress is null
            ? null
            : new SynchronousProgress<TsfExtractProgress>(p => ReportStage(
                progress,
                startTimestamp,
                TsfImportStage.Extracting,
                100.0,
                p.CurrentEntry.Length == 0 ? relativePath : relativePath + "/" + p.CurrentEntry,
                p.ArchiveBytesRead,
                p.ArchiveBytesTotal,
                p.FilesExtracted,
                filesTotal: 0));

        var extraction = await _extractor.ExtractWithDropsAsync(
            tarPath, destinationDirectory, caps, serialized, ct)
            .ConfigureAwait(false);
        // The tar extractor's count of drops it did not list is carried through, so the caller can
        // log how many were omitted.
        return new NestedExtraction(
            extraction.Index,
            [.. extraction.Drops.Select(ToSkippedFile)],
            extraction.SuppressedDropCount,
            extraction.FilesWritten);
    }

    /// <summary>
    /// Removes <paramref name="layers"/> levels of gzip, streaming the innermost content to
    /// <paramref name="destinationPath"/> chunk by chunk.
    /// <para>
    /// Output past <paramref name="byteBudget"/> is cut at the budget and an
    /// <see cref="ArchiveGuardException"/> is thrown. In disk-aware mode the output is also checked
    /// against the bomb-shape ratio, and free space is re-probed periodically.
    /// </para>
    /// </summary>
    private async Task GunzipLayersToFileAsync(
        string sourcePath,
        int layers,
        string destinationPath,
        TsfExtractOptions caps,
        long byteBudget,
        ArchiveWriteMeter meter,
        CancellationToken ct)
    {
        var diskAware = caps.SizeGuard == ArchiveSizeGuardMode.DiskAware;
        var budget = byteBudget;
        var destinationDirectory = Path.GetDirectoryName(destinationPath) ?? destinationPath;

        await using var source = new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, useAsync: true);
        var compressedBytes = source.Length;
        Stream decompressed = source;
        // Each layer wraps the previous stream, so the outermost gzip is read first and the
        // innermost content comes out last. With layers 0 the source is copied as is.
        for (var layer = 0; layer < layers; layer++)
        {
            decompressed = new ICSharpCode.SharpZipLib.GZip.GZipInputStream(decompressed);
        }

        await using (decompressed)
        {
            // CreateNew makes the copy fail instead of overwriting if a file already sits at the
            // staging path.
            await using var destination = new FileStream(destinationPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 64 * 1024, useAsync: true);
            // The file is counted before any bytes, so the meter sees the entry even when the
            // first read fails.
            meter.RecordFileCreated();

            // -1 means "no reserve known". It turns the periodic re-probe off when the initial
            // probe fails or fixed caps are in force.
            var reserveBytes = -1L;
            if (diskAware && TryProbeSpace(destinationDirectory) is { } probed)
            {
                reserveBytes = ArchiveDiskGuard.ComputeReserveBytes(probed);
            }

            var buffer = new byte[StagingCopyBufferBytes];
            long written = 0;
            long sinceProbe = 0;
            int read;
            while ((read = await decompressed.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
            {
                // The check compares against the remaining budget rather than adding read to
                // written, so a budget near long.MaxValue cannot overflow. For example, with
                // budget 100 and written 90, a read of 30 exceeds the remaining 10.
                if (read > budget - written)
                {
                    // Write what still fits, then refuse the rest.
                    var rerouteBytes = Math.Min(buffer.Length, budget - written);
                    if (rerouteBytes > 0)
                    {
                        meter.RecordBytesWritten(rerouteBytes);
                        await destination.WriteAsync(buffer.AsMemory(0, (int)rerouteBytes), ct).ConfigureAwait(false);
                    }
                    // Throwing rather than truncating quietly means the caller classifies the
                    // failure as a size-limit refusal instead of indexing a cut-short file.
                    throw ArchiveDiskGuard.CreateByteBudgetError(budget);
                }

                meter.RecordBytesWritten(read);
                await destination.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                written += read;

                if (diskAware)
                {
                    // The bomb-shape test uses bytes written so far against the whole compressed
                    // source. It can therefore trip mid-stream as soon as the running ratio
                    // crosses the limit, without waiting for the end of the data.
                    if (ArchiveDiskGuard.IsBombShaped(written, compressedBytes, caps))
                    {
                        throw ArchiveDiskGuard.CreateBombShapeError(Path.GetFileName(sourcePath), written, compressedBytes);
                    }

                    sinceProbe += read;
                    // Free space is re-probed only after each recheck interval's worth of output,
                    // so the probe cost does not grow with every 80 KiB read.
                    if (reserveBytes >= 0 && sinceProbe >= caps.FreeSpaceRecheckIntervalBytes)
                    {
                        sinceProbe = 0;
                        switch (TryProbeSpace(destinationDirectory))
                        {
                            case null:
                                // The volume has become unreadable since the initial probe:
                                // stop re-probing rather than fail.
                                reserveBytes = -1;
                                break;
                            // Reaching the reserve, and not zero, is what aborts, so the volume
                            // keeps the margin computed from the initial probe.
                            case { } info when info.AvailableFreeSpaceBytes <= reserveBytes:
                                throw ArchiveDiskGuard.CreateMarginExhaustedError(info, reserveBytes, destinationDirectory);
                            default:
                                break;
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Moves a nested archive's file aside so its extraction can take its place. A file another
    /// program holds open fails the move, so this retries with a backoff up to
    /// <see cref="NestedMoveAttempts"/> attempts before letting the failure through.
    /// </summary>
    private async Task MoveFileWithRetryAsync(string source, string destination, CancellationToken ct)
    {
        var attempt = 1;
        while (true)
        {
            try
            {
                // The test hook fires before every attempt, so a test can hold the file open to
                // force retries.
                NestedArchiveStepHookForTests.Value?.Invoke(NestedArchiveStep.MoveAside, source);
                IOFile.Move(source, destination);
                return;
            }
            catch (Exception ex) when ((ex is IOException or UnauthorizedAccessException) && attempt < NestedMoveAttempts)
            {
                LogNestedMoveRetry(source, attempt, ex.Message);
            }

            // Backoff of 25, 50, 100 and 200 ms between the 5 attempts. Unlike temp cleanup, it
            // honours the import's cancellation.
            await Task.Delay(TimeSpan.FromMilliseconds(25 * (1 << (attempt - 1))), _timeProvider, ct).ConfigureAwait(false);
            attempt++;
        }
    }

    /// <summary>
    /// Backs a failed expansion out: deletes the inner staging file, removes what was written in
    /// the member's place, and moves the staged file back under its original name. Returns the
    /// path to record as the survivor, or <see langword="null"/> if the member could not be
    /// restored.
    /// </summary>
    private async Task<string?> RollBackNestedExpansionAsync(string archiveFile, string stagedFile, string? innerFile, bool movedAside)
    {
        if (innerFile is not null)
        {
            TryDeleteStagingFile(innerFile);
        }

        // When the file was never moved aside, restoring means only checking that the original is
        // still there.
        if (!movedAside)
        {
            // Nothing was moved aside, so the member's original file is still in place.
            return IOFile.Exists(archiveFile) ? archiveFile : null;
        }

        await TryDeleteTempDirectoryAsync(archiveFile).ConfigureAwait(false);

        try
        {
            // The staged original goes back under its own name, so the member reappears as an
            // unexpanded file.
            IOFile.Move(stagedFile, archiveFile);
            return archiveFile;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            LogNestedRestoreFailed(archiveFile, ex.Message);
            // If the restore fails, the staged copy is reported as the survivor when it still
            // exists.
            return IOFile.Exists(stagedFile) ? stagedFile : null;
        }
    }

    /// <summary>
    /// Classifies why a nested expansion failed, so the skip row names the reason: a guard refusal
    /// maps to its limit, an out-of-space <see cref="IOException"/> to insufficient disk, and
    /// anything else to an unreadable archive.
    /// </summary>
    internal static SkipReason ClassifyNestedExpansionFailure(Exception ex)
    {
        SkipReason reason;
        switch (ex)
        {
            case ArchiveGuardException guard:
                reason = guard.Kind switch
                {
                    ArchiveGuardKind.CompressionRatioExceeded => SkipReason.NestedArchiveBombShaped,
                    ArchiveGuardKind.EntryCountLimitExceeded or ArchiveGuardKind.EntryBudgetExhausted
                        => SkipReason.NestedArchiveFileLimit,
                    ArchiveGuardKind.TotalSizeBudgetExhausted or ArchiveGuardKind.TotalUncompressedSizeExceeded
                        => SkipReason.NestedArchiveSizeLimit,
                    ArchiveGuardKind.InsufficientDiskSpace or ArchiveGuardKind.MarginExhausted
                        => SkipReason.NestedArchiveInsufficientDisk,
                    _ => SkipReason.NestedArchiveUnreadable,
                };
                break;
            // An out-of-space IOException is told apart from other I/O failures, so disk
            // exhaustion is not reported as an unreadable archive.
            case IOException io when ArchiveDiskGuard.IsOutOfSpace(io):
                reason = SkipReason.NestedArchiveInsufficientDisk;
                break;
            default:
                reason = SkipReason.NestedArchiveUnreadable;
                break;
        }

        return reason;
    }

    /// <summary>
    /// Classifies a failed move-aside: out of space is a disk refusal, anything else means the
    /// member was not moved aside.
    /// </summary>
    internal static SkipReason ClassifyMoveAsideFailure(Exception ex) => ex switch
    {
        IOException io when ArchiveDiskGuard.IsOutOfSpace(io) => SkipReason.NestedArchiveInsufficientDisk,
        _ => SkipReason.NestedArchiveNotMovedAside,
    };

    /// <summary>
    /// Classifies a failed expansion-folder create: out of space is a disk refusal, anything else
    /// means the folder was not created.
    /// </summary>
    internal static SkipReason ClassifyFolderCreateFailure(Exception ex) => ex switch
    {
        IOException io when ArchiveDiskGuard.IsOutOfSpace(io) => SkipReason.NestedArchiveInsufficientDisk,
        _ => SkipReason.NestedArchiveFolderNotCreated,
    };

    /// <summary>
    /// Describes a failed move-aside; on Windows a sharing violation is named as another program
    /// holding the file open.
    /// </summary>
    internal static string DescribeMoveAsideFailure(Exception ex)
    {
        ArgumentNullException.ThrowIfNull(ex);

        // 0x80070020: ERROR_SHARING_VIOLATION.
        if (OperatingSystem.IsWindows() && ex is IOException && ex.HResult == unchecked((int)0x80070020))
        {
            return "another program held the file open, so it could not be moved aside to expand it";
        }

        return string.Create(CultureInfo.InvariantCulture, $"its file could not be moved aside to expand it (moving it failed with {ex.GetType().Name})");
    }

    private static bool IsTarNamed(string relativePath)
    {
        var name = LogFileNameRecognizer.GetLogicalPath(relativePath);
        // A trailing .xz is peeled first, so x.tar.xz is read as x.tar and counts as tar-named.
        if (name.Length > ".xz".Length && name.EndsWith(".xz", StringComparison.OrdinalIgnoreCase))
        {
            name = LogFileNameRecognizer.GetLogicalPath(name[..^".xz".Length]);
        }

        var extension = Path.GetExtension(name);
        return extension.Equals(".tar", StringComparison.OrdinalIgnoreCase)
            || extension.Equals(".tbz2", StringComparison.OrdinalIgnoreCase)
            || extension.Equals(".tbz", StringComparison.OrdinalIgnoreCase)
            || extension.Equals(".txz", StringComparison.OrdinalIgnoreCase)
            || extension.Equals(".tzst", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A file's on-disk length for the cumulative ledger; 0 when it can't be read.
    /// </summary>
    private static long TryGetFileLength(string path)
    {
        try
        {
            return new FileInfo(path).Length;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return 0L;
        }
    }

    private void TryDeleteStagingFile(string path)
    {
        try
        {
            IOFile.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Best-effort rollback cleanup: what cannot be removed goes with the temp tree.
            LogNestedStagingDeleteFailed(path, ex.Message);
        }
    }

    /// <summary>The per-nested-member expansion log line.</summary>
    [LoggerMessage(
        Level = LogLevel.Information,
        Message = "Expanded nested archive '{RelativePath}' ({Format}): {FileCount} file(s) joined the import (#1423).")]
    private partial void LogNestedArchiveExpanded(string relativePath, string format, int fileCount);

    /// <summary>
    /// A nested archive that was not expanded — its files are missing from the import.
    /// </summary>
    [LoggerMessage(
        Level = LogLevel.Warning,
        Message = "Nested archive '{RelativePath}' was NOT expanded ({Reason}) — the files inside are missing from this analysis.")]
    private partial void LogNestedArchiveNotExpanded(string relativePath, string reason);

    /// <summary>A nested archive refused by a limit, with the refusal's detail.</summary>
    [LoggerMessage(
        Level = LogLevel.Warning,
        Message = "Nested archive '{RelativePath}' was NOT expanded ({Reason}): {Detail} — rolled back; the files inside are missing from this analysis.")]
    private partial void LogNestedArchiveRefused(string relativePath, string reason, string detail);

    /// <summary>A nested archive whose reader failed.</summary>
    [LoggerMessage(
        Level = LogLevel.Warning,
        Message = "Nested archive '{RelativePath}' could not be expanded ({Reason}): its reader failed with {ExceptionType} — contained and rolled back; the files inside are missing from this analysis.")]
    private partial void LogNestedArchiveFailed(Exception exception, string relativePath, string reason, string exceptionType);

    /// <summary>
    /// Out of space during a nested expansion; fires after the member was rolled back.
    /// </summary>
    [LoggerMessage(
        Level = LogLevel.Warning,
        Message = "Nested archive '{RelativePath}' was NOT expanded ({Reason}): the disk ran out of space or a disk quota was reached ({ExceptionType}) — rolled back; the files inside are missing from this analysis.")]
    private partial void LogNestedArchiveOutOfSpace(Exception exception, string relativePath, string reason, string exceptionType);

    /// <summary>
    /// Out of space while the member's file was being moved aside.
    /// </summary>
    [LoggerMessage(
        Level = LogLevel.Warning,
        Message = "Nested archive '{RelativePath}' was NOT expanded ({Reason}): the disk ran out of space or a disk quota was reached ({ExceptionType}) while its file was being moved aside — nothing was moved or written; the files inside are missing from this analysis.")]
    private partial void LogNestedArchiveOutOfSpaceMovingAside(Exception exception, string relativePath, string reason, string exceptionType);

    /// <summary>
    /// Move-aside failed on a volume that still has room.
    /// </summary>
    [LoggerMessage(
        Level = LogLevel.Warning,
        Message = "Nested archive '{RelativePath}' was NOT expanded ({Reason}): its file could not be moved aside ({ExceptionType}) — on Windows, another program may hold it open; the files inside are missing from this analysis.")]
    private partial void LogNestedArchiveNotMovedAside(Exception exception, string relativePath, string reason, string exceptionType);

    /// <summary>
    /// The member's expansion folder could not be created.
    /// </summary>
    [LoggerMessage(
        Level = LogLevel.Warning,
        Message = "Nested archive '{RelativePath}' was NOT expanded ({Reason}): the folder it expands into could not be created ({ExceptionType}) — rolled back; the files inside are missing from this analysis.")]
    private partial void LogNestedArchiveFolderNotCreated(Exception exception, string relativePath, string reason, string exceptionType);

    /// <summary>A member whose content could not be read while sniffing for containers.</summary>
    [LoggerMessage(
        Level = LogLevel.Warning,
        Message = "Could not sniff nested member '{RelativePath}' ({ExceptionType}) — treated as not a container.")]
    private partial void LogNestedSniffFailed(Exception exception, string relativePath, string exceptionType);

    /// <summary>
    /// A compressed file in a format the importer does not decompress.
    /// </summary>
    [LoggerMessage(
        Level = LogLevel.Warning,
        Message = "'{RelativePath}' is a {Compression}-compressed file Garneno can't decompress — its content is missing from this analysis.")]
    private partial void LogUnsupportedCompressedFile(string relativePath, string compression);

    /// <summary>
    /// Some per-entry skip rows of a nested archive were counted but not listed.
    /// </summary>
    [LoggerMessage(
        Level = LogLevel.Information,
        Message = "Nested archive '{RelativePath}': {OmittedCount} more per-entry drop(s) counted but not listed — the import's file-count limit caps the rows.")]
    private partial void LogNestedDropRowsCapped(string relativePath, int omittedCount);

    /// <summary>
    /// The end-of-expansion summary: how many nested archives were expanded or not, and the bytes
    /// written against the expansion limit.
    /// </summary>
    [LoggerMessage(
        Level = LogLevel.Information,
        Message = "Nested archives in '{ArchiveName}': {Expanded} expanded, {NotExpanded} not expanded; {Attempted} expansion(s) attempted, writing {BytesWritten} bytes against the import's {ByteLimit}-byte expansion limit.")]
    private partial void LogNestedExpansionSummary(string archiveName, int expanded, int notExpanded, int attempted, long bytesWritten, long byteLimit);

    /// <summary>Trace log for a retry of <see cref="MoveFileWithRetryAsync"/>.</summary>
    [LoggerMessage(
        Level = LogLevel.Debug,
        Message = "Retrying the move-aside of nested archive '{Path}' (attempt {Attempt}): {Reason}")]
    private partial void LogNestedMoveRetry(string path, int attempt, string reason);

    [LoggerMessage(
        Level = LogLevel.Warning,
        Message = "Could not restore nested archive '{Path}' after a failed expansion: {Reason}")]
    private partial void LogNestedRestoreFailed(string path, string reason);

    [LoggerMessage(
        Level = LogLevel.Debug,
        Message = "Could not delete nested-archive staging file '{Path}': {Reason}")]
    private partial void LogNestedStagingDeleteFailed(string path, string reason);

    /// <summary>
    /// Report runs the handler on the caller's thread at once. That keeps per-entry progress in
    /// order with the work, unlike Progress&lt;T&gt;, which posts to a captured context.
    /// </summary>
    private sealed class SynchronousProgress<T>(Action<T> handler) : IProgress<T>
    {
        public void Report(T value) => handler(value);
    }
}
