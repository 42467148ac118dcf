namespace Garneno.App.ViewModels;

/// <summary>
/// The file categories the load entry points sort paths into by extension: plain log files,
/// archives the load expands, packet captures, and Windows crash dumps. A folder walk picks up
/// the first three.
/// </summary>
public static class AppCategories
{
    public static readonly IReadOnlySet<string> LogExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        ".log", ".txt", ".out", ".err", ".trace", ".json", ".jsonl", ".ndjson", ".csv", ".tsv", ".evtx", ".xml", ".syslog",
    };

    public static readonly IReadOnlySet<string> ArchiveExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        ".zip", ".tar", ".tgz", ".gz", ".bz2", ".zst", ".tsf",
    };

    public static readonly IReadOnlySet<string> CaptureExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        ".pcap", ".pcapng", ".cap",
    };

    /// <summary>Windows crash dumps: full/kernel (.dmp), minidumps (.mdmp) and heap dumps (.hdmp).</summary>
    public static readonly IReadOnlySet<string> DumpExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        ".dmp", ".mdmp", ".hdmp",
    };

    /// <summary>Every extension a folder walk loads.</summary>
    public static readonly IReadOnlySet<string> LogFolderExtensions =
        new HashSet<string>(LogExtensions.Concat(ArchiveExtensions).Concat(CaptureExtensions), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// True for a file a folder walk loads: a known extension, or a rotated log
    /// (<c>app.log.1</c>, <c>messages-20240101</c>) whose logical name has one.
    /// </summary>
    public static bool IsLogFolderFile(string path) =>
        LogFolderExtensions.Contains(Path.GetExtension(path))
        || LogFolderExtensions.Contains(Path.GetExtension(Garneno.Core.Parsing.LogFileNameRecognizer.GetLogicalPath(path)));
}
