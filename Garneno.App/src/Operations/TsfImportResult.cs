namespace Garneno.App.Operations;

/// <summary>
/// Outcome of importing a Veeam TSF support-case ZIP. Extends the plain-log
/// <c>LogImportResult</c> shape with dump + config awareness and skipped-file
/// visibility (every non-text member must remain visible even if the
/// skip reason is generic at run time).
///
/// <para>
/// Mirrors <see cref="ArchiveImportResult"/> for clean-swap symmetry with the
/// archive importer. <see cref="LogFilePaths"/> carries selected log text
/// and canonical component logs; <see cref="DumpFilePaths"/> carries every
/// <c>*.dmp</c> kept from the support bundle; <see cref="ConfigFilePaths"/>
/// carries the safe-listed configuration XML files.
/// </para>
///
/// <para>
/// <see cref="SkippedFiles"/> is the canonical record of every non-text / over-cap /
/// non-supported member that was skipped and carries the
/// per-file reason. <see cref="SkippedFilePaths"/> is kept as a backward-
/// compat convenience derived from <see cref="SkippedFiles"/> relative paths.
/// Previously the run logged a generic "Skipped N non-text file(s)." line and
/// dropped the path list — extraction failures on dumps and binary config
/// blobs became un-triageable.
/// </para>
///
/// <para>
/// <see cref="NestedArchives"/> lists per-nested-zip outcomes when the
/// support ZIP contained nested archives (e.g., <c>Backups.zip</c>) — same
/// shape as the plain-log path.
/// </para>
/// </summary>
public sealed record TsfImportResult
{
    /// <summary>
    /// Only these four values are required. Every list not passed here defaults to empty, so
    /// readers never see null for dumps, configs, skipped, admitted or nested entries.
    /// </summary>
    public TsfImportResult(
        string ArchivePath,
        string ArchiveDisplayName,
        string TempDirectory,
        IReadOnlyList<string> LogFilePaths)
    {
        this.ArchivePath = ArchivePath;
        this.ArchiveDisplayName = ArchiveDisplayName;
        this.TempDirectory = TempDirectory;
        this.LogFilePaths = LogFilePaths;
    }

    /// <summary>Absolute path to the source ZIP.</summary>
    public string ArchivePath { get; init; }

    /// <summary>
    /// Display name for the imported support ZIP kind. TSF scaffold dispatches
    /// with <c>"Veeam Support"</c> today; reserved for future per-vendor labels.
    /// </summary>
    public string ArchiveDisplayName { get; init; }

    /// <summary>Per-run extraction directory under <c>%TEMP%</c>.</summary>
    public string TempDirectory { get; init; }

    /// <summary>Absolute paths to extracted log text files (or empty).</summary>
    public IReadOnlyList<string> LogFilePaths { get; init; }

    /// <summary>
    /// Absolute paths to extracted minidump files (<c>*.dmp</c>). Mutually
    /// exclusive with <see cref="LogFilePaths"/> — a single zip entry is
    /// classified into exactly one of the three buckets.
    /// </summary>
    public IReadOnlyList<string> DumpFilePaths { get; init; } = [];

    /// <summary>
    /// Absolute paths to extracted configuration XML files. Only paths
    /// matching the curated safe-list (e.g., <c>Veeam.Backup.Shell.exe.config</c>)
    /// under a recognized Veeam directory are kept; arbitrary <c>.config</c>
    /// files are skipped.
    /// </summary>
    public IReadOnlyList<string> ConfigFilePaths { get; init; } = [];

    /// <summary>
    /// Per-file accounting of ZIP members skipped during TSF import. Each entry
    /// carries its extension, size, and one of the canonical reasons
    /// (or a detail message for entry-read failures). Mirrors the shape
    /// introduced for <see cref="ArchiveImportResult.SkippedFiles"/>.
    /// </summary>
    public IReadOnlyList<SkippedFile> SkippedFiles { get; init; } = [];

    /// <summary>
    /// Per-file accounting of ZIP members considered (and either
    /// admitted for dispatch or rejected for an admission policy reason).
    /// Covers log candidates, dump candidates, and config candidates
    /// so the operator can verify selection scope.
    /// </summary>
    public IReadOnlyList<AdmittedFile> AdmittedFiles { get; init; } = [];

    /// <summary>
    /// Per-nested-archive scan results. See <see cref="NestedArchives"/>
    /// on <see cref="ArchiveImportResult"/> for the shape.
    /// </summary>
    public IReadOnlyList<ExpandedNestedArchive> NestedArchives { get; init; } = [];

    /// <summary>
    /// Backward-compat convenience: zip-relative paths of skipped files.
    /// Derived from <see cref="SkippedFiles"/> when not explicitly set, so
    /// readers that still want a flat path list keep working without a
    /// second source of truth.
    /// </summary>
    public IReadOnlyList<string> SkippedFilePaths
    {
        // An explicit init value wins, and an explicit null also falls back to derivation.
        // Otherwise a new list is built from SkippedFiles on every read. For example, entries
        // "a/x.bin" and "b/y.dmp" yield ["a/x.bin", "b/y.dmp"]. After a `with` expression the copy
        // keeps any explicitly set list, even if SkippedFiles was replaced.
        get => field ?? SkippedFiles.Select(f => f.RelativePath).ToList();
        init;
    }

    /// <summary>
    /// Deconstructs into the same four values the constructor takes, as a positional record would.
    /// The dump, config, skipped, admitted and nested lists are left out.
    /// </summary>
    public void Deconstruct(out string ArchivePath, out string ArchiveDisplayName, out string TempDirectory, out IReadOnlyList<string> LogFilePaths)
    {
        ArchivePath = this.ArchivePath;
        ArchiveDisplayName = this.ArchiveDisplayName;
        TempDirectory = this.TempDirectory;
        LogFilePaths = this.LogFilePaths;
    }
}
