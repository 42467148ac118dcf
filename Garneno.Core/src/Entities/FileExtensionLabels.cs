using System.Collections.Frozen;


namespace Garneno.Core.Entities;


/// <summary>
/// Closed-vocabulary recognition sets. The membership test is the only inference; no
/// heuristics, no learning. Labels not in either set are not recognised.
/// </summary>
/// <remarks>
/// <para><b>Why these specific labels.</b> The set reflects what forensic bundles in the wild
/// actually carry — operating-system event and trace logs (etl, evtx, evt, blg), VM backup
/// files (vbk, vib, vrb, vbm), Apple's plist, structured logs (jsonl, ndjson), packet captures
/// (pcap, pcapng, cap), process monitor logs (pml), dumps (dmp, mdmp, hdmp).</para>
///
/// <para><b>Performance shape.</b> Backed by FrozenSet with case-insensitive comparers and
/// cached span-based alternate lookups, so membership tests on the hot path need no string
/// allocation.</para>
/// </remarks>
public static class FileExtensionLabels
{
    /// <summary>
    /// Labels are bare extensions without a leading dot: "dll" matches but ".dll" does not, and
    /// neither does a full file name. An empty span is never a member of either set.
    /// </summary>
    private static readonly FrozenSet<string> Modules = new[]
    {
        "sys",
        "dll",
        "exe",
        "ko",
        "dylib",
        "bin",
    }.ToFrozenSet(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// A label may belong to both sets without error. "bin" and "dat" are kept to one set each, so
    /// a caller that checks IsModuleExtension first sends each shared-looking label down only one
    /// path. Duplicates inside one array are tolerated by ToFrozenSet but add nothing.
    /// </summary>
    private static readonly FrozenSet<string> FileTypes = new[]
    {
        "log",
        "txt",
        "out",
        "trc",

        // Operating-system event / trace logs.
        "etl",
        "evtx",
        "evt",
        "blg",

        // Structured log bundles.
        "jsonl",
        "ndjson",

        // Packet captures.
        "pcap",
        "pcapng",
        "cap",

        // Process monitor logs.
        "pml",

        // Generic data interchange.
        "json",
        "xml",
        "yml",
        "yaml",
        "toml",
        "ini",
        "cfg",
        "conf",
        "config",

        // OS configuration / property list.
        "reg",
        "inf",
        "plist",

        // Structured tabular data and databases.
        "csv",
        "tsv",
        "dat",
        "db",
        "sqlite",
        "sql",
        "mdf",
        "ldf",

        // File version / backup pattern.
        "bak",
        "old",
        "orig",
        "sav",
        "swp",
        "tmp",
        "rpmsave",
        "rpmnew",

        // Compression formats — the bundle IS the forensic artefact in many agent classes.
        "gz",
        "tgz",
        "bz2",
        "xz",
        "zst",
        "tar",
        "7z",
        "rar",

        // Process / system / Windows Error Reporting dumps.
        "dmp",
        "mdmp",
        "hdmp",
        "pdb",
        "wer",

        // Veeam backup file formats — VBK / VIB / VRB / VBM.
        "vbk",
        "vib",
        "vrb",
        "vbm",

        // Web and script assets.
        "php",
        "js",
        "css",
        "html",
        "htm",
        "ico",
        "png",
        "jpg",
        "jpeg",
        "gif",
        "svg",
        "ps1",
    }.ToFrozenSet(StringComparer.OrdinalIgnoreCase);

    // Alternate-lookup accessors cached at class-init so per-entry membership tests skip
    // the alt-lookup creation cost.
    private static readonly FrozenSet<string>.AlternateLookup<ReadOnlySpan<char>> ModuleLookup =
        Modules.GetAlternateLookup<ReadOnlySpan<char>>();

    /// <summary>
    /// Both lookups are built once from the frozen sets, which never change afterwards, so
    /// concurrent callers can share them without locking.
    /// </summary>
    private static readonly FrozenSet<string>.AlternateLookup<ReadOnlySpan<char>> FileTypeLookup =
        FileTypes.GetAlternateLookup<ReadOnlySpan<char>>();

    /// <summary>Membership set of executable / library extensions. Exposed for diagnostics and tests.</summary>
    public static IReadOnlySet<string> ModuleExtensions => Modules;

    /// <summary>Membership set of file-type extensions. Exposed for diagnostics and tests.</summary>
    public static IReadOnlySet<string> FileTypeExtensions => FileTypes;

    /// <summary>
    /// Returns true when <paramref name="label"/> is one of the recognised executable /
    /// module extensions. Case-insensitive, ordinal. The <see cref="ReadOnlySpan{T}"/>
    /// overload is zero-alloc on the hot path.
    /// </summary>
    public static bool IsModuleExtension(ReadOnlySpan<char> label) => ModuleLookup.Contains(label);

    /// <summary>
    /// Returns true when <paramref name="label"/> is one of the recognised file-type
    /// extensions. Case-insensitive, ordinal. Zero-alloc on the hot path.
    /// </summary>
    public static bool IsFileTypeExtension(ReadOnlySpan<char> label) => FileTypeLookup.Contains(label);
}
