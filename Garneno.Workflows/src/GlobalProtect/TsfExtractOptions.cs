using Garneno.Core.ArchiveSafety;

namespace Garneno.Workflows.GlobalProtect;

/// <summary>
/// Safety limits applied while extracting a sosreport-style tarball.
/// </summary>
public sealed record TsfExtractOptions(
    long MaxFileSizeBytes = 500L * 1024 * 1024,
    long MaxTotalSizeBytes = 5L * 1024 * 1024 * 1024)
{
    /// <summary>Legacy fixed 5 GiB-cap wiring; kept byte-for-byte for old decisions.</summary>
    public static TsfExtractOptions ConservativeTsf { get; } = new();

    /// <summary>
    /// Defaults with the choke-point guards on (§2b): statvfs free-space check before each
    /// regular file, cumulative written-byte accounting, and the compression-bomb ratio brake.
    /// Per-call guard wiring goes through <c>with { .. }</c> on this value (see
    /// docs/PORTABILITY-v2.md #122).
    /// </summary>
    public static TsfExtractOptions DiskAwareDefault { get; } =
        new TsfExtractOptions() with { SizeGuard = ArchiveSizeGuardMode.DiskAware };

    /// <summary>
    /// Which §2b guards are on (docs/SPEC-revolutionary-capacity.md §2b).
    /// </summary>
    public ArchiveSizeGuardMode SizeGuard { get; init; }

    /// <summary>The ratio brake applies only when an entry already expands past this many bytes.</summary>
    public long BombMinUncompressedBytes { get; init; } = 1024L * 1024 * 1024;

    /// <summary>An entry whose declared size/compressed ratio exceeds this is refused, pre-disk.</summary>
    public int BombMaxCompressionRatio { get; init; } = 100;

    /// <summary>
    /// Hard stop on archive entry count against a hostile header listing millions of empty
    /// entries; a shared retained-byte fact records the cause on refusal.
    /// </summary>
    public int MaxEntryCount { get; init; } = 100_000;

    /// <summary>
    /// Longest a guarded free-space answer is reused between regular files. A watched
    /// statvfs is one syscall per metadata sample; sampling every N bytes bounds the f_bavail
    /// race (a disk change between samples aborts that file's copy on the quota, same as the
    /// cumulative counter) without a syscall per chunk. 0 samples every file.
    /// </summary>
    public long FreeSpaceRecheckIntervalBytes { get; init; } = 256L * 1024 * 1024;

    /// <summary>Switch-wide shared entry budget (standard orchestration); null = unshared.</summary>
    public int? EntryBudget { get; init; }

    /// <summary>Switch-wide shared byte budget (standard orchestration); null = unshared.</summary>
    public long? ByteBudget { get; init; }

    /// <summary>Handle-local cumulative written-byte meter, owned by the batch caller.</summary>
    public ArchiveWriteMeter? WriteMeter { get; init; }
}
