using System.IO.Compression;
using Garneno.App.ViewModels;
using Garneno.Core.Compression;
using Garneno.WindowsDump;

namespace Garneno.App.Services;

/// <summary>
/// A stat-only size probe of one candidate path: its byte length, or -1 together
/// with the I/O error that stopped the stat.
/// </summary>
public sealed record PreflightStat(string Path, long Length, Exception? Error);

public sealed record PreflightInfo(
    string Path,
    long Length,
    PreflightClass Class,
    SniffedArchiveFormat SniffedFormat)
{
    /// <summary>
    /// Which OOXML flavor a <see cref="PreflightClass.OfficeDocument"/> hit identifies as;
    /// <see cref="OoxmlDocumentKind.None"/> on every other class and on a zip budget the
    /// sniff declined within.
    /// </summary>
    public OoxmlDocumentKind OfficeDocumentKind { get; init; }
}

/// <summary>
/// A read-only classification scan: one bounded header peek per path, CPU-parallel.
/// Opens nothing for write, creates nothing, and claims no access mode — the scan is an
/// observation of a set the user did not yet select, not a stake in it. Counts and
/// peaks are recorded rather than logged: a scan that grows a hidden second pass
/// (a kind sniff here, a shape probe there) is visible in its result record.
/// </summary>
public sealed record PreflightResult(
    IReadOnlyList<PreflightInfo> Infos,
    int ProbeOpens,
    int PeakWorkers);

public static class PreflightProber
{
    /// <summary>One classification peek: bounded at the user-mode prefix length.</summary>
    public const int HeaderLength = 512;

    /// <summary>
    /// CPU-parallel width: min(8, processors).
    /// </summary>
    public static int MaxWidth => Math.Min(8, Environment.ProcessorCount);

    /// <summary>
    /// Results keep input order: each worker writes only its own index, so no locking is needed on
    /// infos. Cancellation stops the loop and surfaces as an exception rather than a partial
    /// result.
    /// </summary>
    public static async Task<PreflightResult> ProbeAsync(
        IReadOnlyList<string> paths,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(paths);
        var infos = new PreflightInfo[paths.Count];
        var probeOpens = 0;
        var inFlight = 0;
        var peakWorkers = 0;
        await Parallel.ForEachAsync(
            Enumerable.Range(0, paths.Count),
            new ParallelOptions { MaxDegreeOfParallelism = MaxWidth, CancellationToken = ct },
            async (index, workerCt) =>
            {
                var path = paths[index];
                // extension-sniff fast path: a .dmp is trusted without the header read
                if (SessionLoadCoordinator.HasDumpExtension(path))
                {
                    // Length stays -1 here because the fast path never stats the file; callers
                    // must treat -1 as unknown, not empty.
                    infos[index] = new PreflightInfo(path, Length: -1, PreflightClass.DumpExtension, SniffedArchiveFormat.None);
                    return;
                }
                // a TSF archive is gzipped CSV bytes wearing a .tsf name
                if (SessionLoadCoordinator.IsTsfArchive(path))
                {
                    infos[index] = new PreflightInfo(path, Length: -1, PreflightClass.ArchiveExtension, SniffedArchiveFormat.None);
                    return;
                }
                // Counted only around the header probe, so PeakWorkers reflects concurrent file
                // opens and never exceeds MaxWidth; extension-only paths do not raise it.
                var now = Interlocked.Increment(ref inFlight);
                RaisePeak(ref peakWorkers, now);
                try
                {
                    // ProbeOpens counts paths that reached the header read, not physical opens; a
                    // gzip or OOXML path opens the file again inside ProbeOneAsync.
                    Interlocked.Increment(ref probeOpens);
                    infos[index] = await ProbeOneAsync(path, workerCt).ConfigureAwait(false);
                }
                finally
                {
                    Interlocked.Decrement(ref inFlight);
                }
            }).ConfigureAwait(false);
        // Volatile reads after the loop has completed; all increments are already done, so these
        // are final totals.
        return new PreflightResult(infos, Volatile.Read(ref probeOpens), Volatile.Read(ref peakWorkers));
    }

    /// <summary>
    /// Possible-dump paths in original selection order, the dump half of the mixed-drop
    /// partition: every extension-sniffed path (a DumpExtension info carries Length -1,
    /// the extension-only view), every valid header probe, and every header-read I/O
    /// failure — those keep their membership so ingest reports the failure once. A valid
    /// non-dump info is the only exclusion.
    /// </summary>
    public static DumpPathSplit ToDumpSplit(IReadOnlyList<PreflightInfo> infos)
    {
        ArgumentNullException.ThrowIfNull(infos);
        var dumpPaths = new List<string>();
        var otherPaths = new List<string>();
        foreach (var info in infos)
        {
            // Unreadable paths stay on the dump side so ingest reports their failure once;
            // DumpKernel goes to the other side despite being a dump.
            if (info.Class is PreflightClass.DumpExtension
                or PreflightClass.DumpUserMode
                or PreflightClass.Unreadable)
            {
                dumpPaths.Add(info.Path);
            }
            else
            {
                otherPaths.Add(info.Path);
            }
        }
        return new DumpPathSplit(dumpPaths, otherPaths);
    }

    /// <summary>
    /// A stat-only size probe, CPU-parallel under the same width rule. Unlike the
    /// classification peek above (which swallows I/O as <c>Unreadable</c> and stats
    /// in passing), a failed stat is reported per path — a *size* the caller asked
    /// for cannot be faked, so the exception rides the result instead.
    /// </summary>
    public static async Task<IReadOnlyList<PreflightStat>> StatLengthsAsync(
        IReadOnlyList<string> paths,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(paths);
        var stats = new PreflightStat[paths.Count];
        await Parallel.ForEachAsync(
            Enumerable.Range(0, paths.Count),
            new ParallelOptions { MaxDegreeOfParallelism = MaxWidth, CancellationToken = ct },
            (index, _) =>
            {
                var path = paths[index];
                try
                {
                    // FileInfo.Length throws FileNotFoundException (an IOException) for a missing
                    // path, so a vanished file lands in the catch with Length -1.
                    stats[index] = new PreflightStat(path, new FileInfo(path).Length, Error: null);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    stats[index] = new PreflightStat(path, Length: -1, Error: ex);
                }
                return ValueTask.CompletedTask;
            }).ConfigureAwait(false);
        return stats;
    }

    /// <summary>
    /// The composed reads: header bytes first for the dump probe (one call per shape),
    /// then — only when the probe declines — the compression verdict, then the content
    /// peek. So a `.dmp` costs exactly one open and no magic read is wasted on it.
    /// </summary>
    private static async Task<PreflightInfo> ProbeOneAsync(string path, CancellationToken ct)
    {
        // A file shorter than 512 bytes yields read below 512; every classifier below sees only
        // the bytes actually read, and an empty file reaches them as an empty span.
        var header = new byte[HeaderLength];
        int read;
        long length;
        try
        {
            await using var fs = new FileStream(
                path, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete, HeaderLength,
                FileOptions.Asynchronous | FileOptions.SequentialScan);
            // Length is captured at open time; a file still growing may be larger by the time it
            // loads.
            length = fs.Length;
            read = await fs.ReadAtLeastAsync(
                header.AsMemory(0, HeaderLength), HeaderLength, throwOnEndOfStream: false, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // read failure CLASSIFIES, never throws: the scan reports the X of X+Y
            return new PreflightInfo(path, TryStatLength(path), PreflightClass.Unreadable, SniffedArchiveFormat.None);
        }

        var span = header.AsSpan(0, read);
        var dumpKind = DumpFileProbe.ClassifyHeader(span);
        if (dumpKind == DumpKind.UserModeMinidump)
        {
            return new PreflightInfo(path, length, PreflightClass.DumpUserMode, SniffedArchiveFormat.None);
        }
        if (dumpKind == DumpKind.WindowsKernelDump)
        {
            // a valid kernel dump with no ingestor: the provenance verdict this class
            // exists to carry — reported, never misfiled as user-mode (its loud failure)
            return new PreflightInfo(path, length, PreflightClass.DumpKernel, SniffedArchiveFormat.None);
        }
        // Decided from the path alone, before the magic sniff, so a name the helper accepts is
        // Compressed even if its bytes are not.
        if (DecompressionHelper.IsCompressed(path))
        {
            return new PreflightInfo(path, length, PreflightClass.Compressed, SniffedArchiveFormat.None);
        }
        var sniffed = ArchiveFormatSniffer.Classify(span);
        if (sniffed == SniffedArchiveFormat.Gzip)
        {
            // decode the first inner block, bounded, and classify the inner bytes
            // (the TAR-in-gzip tell is the "ustar" at offset 257)
            var afterInner = await ClassifyGzipInnerAsync(path, ct).ConfigureAwait(false);
            // Any inner result other than Tar, including a failed decode, falls back to
            // Compressed.
            return afterInner == SniffedArchiveFormat.Tar
                ? new PreflightInfo(path, length, PreflightClass.MisnamedArchive, sniffed)
                : new PreflightInfo(path, length, PreflightClass.Compressed, SniffedArchiveFormat.None);
        }
        // A zip whose OOXML kind comes back None falls through to the extractable check below and
        // is treated as an archive.
        if (sniffed == SniffedArchiveFormat.Zip && OoxmlPackageSniffer.HasContentTypesFirstEntry(span))
        {
            // the Zip verdict ESTABLISHED an OOXML package layout — its signature IS
            // "[Content_Types].xml first", so the one shared predicate says containment
            // held and a kind question follows. Every OoxmlPackageSniffer.SniffKind read
            // sits behind that predicate (its contract)
            var office = await OoxmlPackageSniffer.SniffKindAsync(path, ct).ConfigureAwait(false);
            if (office != OoxmlDocumentKind.None)
            {
                return new PreflightInfo(path, length, PreflightClass.OfficeDocument, sniffed)
                {
                    OfficeDocumentKind = office
                };
            }
        }
        if (ArchiveFormatSniffer.IsExtractable(sniffed))
        {
            return new PreflightInfo(path, length, PreflightClass.MisnamedArchive, sniffed);
        }
        if (sniffed is SniffedArchiveFormat.SevenZip or SniffedArchiveFormat.Rar)
        {
            // an archive the in-process backends cannot unpack — its own class
            return new PreflightInfo(path, length, PreflightClass.UnsupportedArchive, sniffed);
        }
        return new PreflightInfo(path, length, PreflightClass.Text, SniffedArchiveFormat.None);
    }

    /// <summary>
    /// Sniff the first inner block of a gzip file so a <c>.log.gz</c> of tar bytes is
    /// classified as what it is. A failed inner decode classifies nothing — the outer
    /// magic already established the file is a gzip container.
    /// </summary>
    private static async Task<SniffedArchiveFormat> ClassifyGzipInnerAsync(string path, CancellationToken ct)
    {
        // 262 bytes reaches through offset 257 plus the five bytes of "ustar", the tar marker
        // checked on the inner stream.
        var inner = new byte[262];
        try
        {
            await using var fs = new FileStream(
                path, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete, HeaderLength,
                FileOptions.Asynchronous | FileOptions.SequentialScan);
            await using var gz = new GZipStream(fs, CompressionMode.Decompress);
            // A gzip that decodes to fewer than 262 bytes is classified on the short span rather
            // than failing.
            var innerRead = await gz.ReadAtLeastAsync(inner, inner.Length, throwOnEndOfStream: false, ct).ConfigureAwait(false);
            return ArchiveFormatSniffer.Classify(inner.AsSpan(0, innerRead));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            return SniffedArchiveFormat.None;
        }
    }

    private static long TryStatLength(string path)
    {
        try
        {
            return new FileInfo(path).Length;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return -1;
        }
    }

    /// <summary>
    /// Lock-free max: retries while another worker has raised the peak in between, and stops once
    /// the stored value is at least observed. Example: peak 3, observed 5, a racer sets 4; the
    /// retry sees 4 and stores 5.
    /// </summary>
    private static void RaisePeak(ref int peak, int observed)
    {
        var current = Volatile.Read(ref peak);
        while (observed > current)
        {
            var snapshot = Interlocked.CompareExchange(ref peak, observed, current);
            if (snapshot == current)
            {
                break;
            }
            current = snapshot;
        }
    }
}
