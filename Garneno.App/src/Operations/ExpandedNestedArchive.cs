using Garneno.App.ViewModels;

namespace Garneno.App.Operations;

/// <summary>
/// Archive entry that looked like an archive and was expanded in place; its files
/// were added to the import.
/// </summary>
public sealed record ExpandedNestedArchive(string RelativePath, string FormatName, int FileCount, long SizeBytes)
{
    /// <summary>
    /// Shown as the reason column of the warning list, next to the archive's path.
    /// </summary>
    public string ReasonText =>
        $"Expanded ({FormatName}) — its files were added to the import";

    /// <summary>
    /// The row carries the archive's own size, not its expanded files' total.
    /// </summary>
    public WarningDetailFileRow ToDetailRow() =>
        new(RelativePath, ReasonText, SizeBytes);
}
