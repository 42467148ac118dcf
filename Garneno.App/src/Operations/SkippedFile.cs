namespace Garneno.App.Operations;

/// <summary>An archive entry or file that was not loaded: its path inside the archive, why,
/// its size, and where it was extracted to when it was (null otherwise).</summary>
public sealed record SkippedFile(string RelativePath, SkipReason Reason, long SizeBytes, string? ExtractedPath)
{
    /// <summary>What the extractor said about the refusal (an exception message, the cap it broke).</summary>
    public string? Detail { get; init; }

    /// <summary>The other entry involved, e.g. the one whose name this entry collides with.</summary>
    public string? RelatedPath { get; init; }

    /// <summary>The container or compression format named in the row (nested archives).</summary>
    public string? FormatName { get; init; }

    /// <summary>The limit the entry ran into (nesting depth, file count or bytes).</summary>
    public long? Limit { get; init; }

    /// <summary>The text admission ceiling in force when a sniffed-text file was skipped.</summary>
    public long? CapBytes { get; init; }

    /// <summary>Whether the row is an archive inside the archive whose files are missing from the import.</summary>
    public bool IsUnexpandedArchive => Reason is SkipReason.NestedArchiveNotExpanded
        or SkipReason.NestedArchiveTooDeep
        or SkipReason.NestedArchiveFileLimit
        or SkipReason.NestedArchiveSizeLimit
        or SkipReason.NestedArchiveBombShaped
        or SkipReason.NestedArchiveInsufficientDisk
        or SkipReason.NestedArchiveUnreadable
        or SkipReason.NestedArchiveUnsupportedFormat
        or SkipReason.CompressedTarNotExpanded
        or SkipReason.NestedArchiveNotMovedAside
        or SkipReason.NestedArchiveFolderNotCreated;

    /// <summary>Stable kebab slug of the reason for log scrapers, e.g. "nested-archive-too-deep".</summary>
    public string ReasonSlug => string.Concat(Reason.ToString().Select((c, i) =>
        char.IsUpper(c) ? (i > 0 ? "-" : string.Empty) + char.ToLowerInvariant(c) : c.ToString()));
}

/// <summary>Why a skipped text file was loaded after all (see <see cref="AdmittedFile"/>).</summary>
public enum AdmissionReason
{
    XmlWithoutConfigRootAsText,
    EdlTextList,
    TextByContent,
}
