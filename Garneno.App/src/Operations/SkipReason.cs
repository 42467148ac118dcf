/*
 * Lists the reasons an import entry is left out, each pinned to an explicit integer so a member's
 * number does not shift when members are added or reordered.
 */
namespace Garneno.App.Operations;

/// <summary>Why an entry was not imported.</summary>
public enum SkipReason
{
    UnrecognizedExtension = 0,
    NoExtensionUnknownName = 1,
    XmlWithoutConfigRoot = 2,
    NestedArchiveNotExpanded = 3,
    RotatedUnrecognized = 4,
    UnsafePath = 5,
    OversizeEntry = 6,
    BinaryContent = 7,
    TextExceedsSizeCap = 8,
    NetScalerPerformanceCounter = 9,
    EncryptedEntry = 11,
    UnreadableEntry = 12,
    NestedArchiveTooDeep = 13,
    NestedArchiveFileLimit = 14,
    NestedArchiveSizeLimit = 15,
    NestedArchiveBombShaped = 16,
    NestedArchiveInsufficientDisk = 17,
    NestedArchiveUnreadable = 18,
    NestedArchiveUnsupportedFormat = 19,
    EmptyArchiveNamedFile = 20,
    CompressedTarNotExpanded = 21,
    UnsupportedCompressedFile = 22,
    EntryRowsCapped = 23,
    NameUnusableHere = 24,
    NameCaseCollision = 25,
    FileNamedLikeAFolder = 26,
    FolderNamedLikeAFile = 27,
    EntryWriteFailed = 28,
    NestedArchiveNotMovedAside = 29,
    /// <summary>
    /// A new reason needs a number no member already uses, because two members sharing a value
    /// compare equal and cannot be told apart.
    /// </summary>
    NestedArchiveFolderNotCreated = 30
}
