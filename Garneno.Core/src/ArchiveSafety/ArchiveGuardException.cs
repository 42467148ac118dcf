namespace Garneno.Core.ArchiveSafety;

/// <summary>Which safety limit stopped an archive extraction.</summary>
public enum ArchiveGuardKind
{
    TotalUncompressedSizeExceeded,
    TotalSizeBudgetExhausted,
    MarginExhausted,
    InsufficientDiskSpace,
    EntryCountLimitExceeded,
    EntryBudgetExhausted,
    CompressionRatioExceeded,
}

/// <summary>An archive extraction was aborted by a safety limit; nothing further is written.</summary>
public sealed class ArchiveGuardException(string message, ArchiveGuardKind kind) : Exception(message)
{
    public ArchiveGuardKind Kind { get; } = kind;
}

/// <summary>Why one archive entry was not extracted while the rest of the archive went on.</summary>
public enum TsfExtractionDropReason
{
    UnsafePath,
    OversizeEntry,
    NetScalerPerformanceCounter,
    NameUnusableHere,
    NameCaseCollision,
    FileNamedLikeAFolder,
    FolderNamedLikeAFile,
    EntryWriteFailed,
}
