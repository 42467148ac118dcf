/*
 * Holds the fixed code-to-name lookups the PML event decoder uses, plus the decoder's formatter
 * for registry value data. Each table is a dictionary initialiser converted once, at type
 * initialisation, into a read-only FrozenDictionary, so lookups are lock-free and nothing can add
 * codes later. RegistryData reads from the caller's span reader, passed by ref so its position
 * advances: it skips a prefix, clamps the byte count to what remains, then chooses a rendering by
 * the value's type code. A decode exception from the reader turns into a null result instead of
 * escaping.
 */
using System.Collections.Frozen;
using System.Globalization;

namespace Garneno.Core.Parsing;

/// <summary>
/// Name tables the PML event decoder looks codes up in: NTSTATUS results in Procmon's wording, the
/// file-system sub-operations (by FILE_INFORMATION_CLASS / FS_INFORMATION_CLASS / minor function) and
/// the common file-system IOCTLs. A code missing from a table is shown by its number.
/// </summary>
internal static class ProcmonPmlTables
{
    /// <summary>
    /// Keyed by uint because most status codes here have the high bit set, and values such as
    /// 0xC0000022 exceed int.MaxValue.
    /// </summary>
    internal static readonly FrozenDictionary<uint, string> NtStatusNames = new Dictionary<uint, string>
    {
        [0x00000000] = "SUCCESS", [0x00000103] = "PENDING", [0x00000104] = "REPARSE", [0x0000010C] = "NOTIFY ENUM DIR",
        [0x80000005] = "BUFFER OVERFLOW", [0x80000006] = "NO MORE FILES", [0x8000001A] = "NO MORE ENTRIES",
        [0xC0000001] = "UNSUCCESSFUL", [0xC0000002] = "NOT IMPLEMENTED", [0xC0000003] = "INVALID INFO CLASS",
        [0xC0000004] = "INFO LENGTH MISMATCH", [0xC0000008] = "INVALID HANDLE", [0xC000000D] = "INVALID PARAMETER",
        [0xC000000F] = "NO SUCH FILE", [0xC0000010] = "INVALID DEVICE REQUEST", [0xC0000011] = "END OF FILE",
        [0xC0000022] = "ACCESS DENIED", [0xC0000023] = "BUFFER TOO SMALL", [0xC0000033] = "NAME INVALID",
        [0xC0000034] = "NAME NOT FOUND", [0xC0000035] = "NAME COLLISION", [0xC000003A] = "PATH NOT FOUND",
        [0xC0000043] = "SHARING VIOLATION", [0xC0000054] = "FILE LOCK CONFLICT", [0xC0000055] = "LOCK NOT GRANTED",
        [0xC0000056] = "DELETE PENDING", [0xC00000BA] = "IS DIRECTORY", [0xC00000BB] = "NOT SUPPORTED",
        [0xC0000101] = "DIRECTORY NOT EMPTY", [0xC0000103] = "NOT A DIRECTORY", [0xC0000120] = "CANCELLED",
        [0xC0000225] = "NOT FOUND", [0xC0000275] = "NOT REPARSE POINT", [0xC0000061] = "PRIVILEGE NOT HELD",
        [0xC000007F] = "DISK FULL", [0xC0000185] = "IO DEVICE ERROR",
        [0xC0000024] = "OBJECT TYPE MISMATCH", [0xC0000427] = "FILE SYSTEM LIMITATION",
    }.ToFrozenDictionary();

    /// <summary>
    /// Keyed by the information-class number. Numbers absent here, such as 8, fall back to being
    /// shown as their number.
    /// </summary>
    internal static readonly FrozenDictionary<int, string> QueryInformationSubOps = new Dictionary<int, string>
    {
        [4] = "QueryBasicInformationFile", [5] = "QueryStandardInformationFile", [6] = "QueryFileInternalInformationFile",
        [7] = "QueryEaInformationFile", [9] = "QueryNameInformationFile", [14] = "QueryPositionInformationFile",
        [18] = "QueryAllInformationFile", [21] = "QueryEndOfFile", [22] = "QueryStreamInformationFile",
        [28] = "QueryCompressionInformationFile", [29] = "QueryId", [34] = "QueryNetworkOpenInformationFile",
        [35] = "QueryAttributeTagFile", [48] = "QueryNormalizedNameInformationFile", [59] = "QueryIdInformation",
        [68] = "QueryStatInformationFile", [70] = "QueryStatLxInformationFile",
    }.ToFrozenDictionary();

    /// <summary>
    /// Keys repeat those of the query table (4, 14, 22) with other names, so the caller must choose
    /// the table by major operation before looking up.
    /// </summary>
    internal static readonly FrozenDictionary<int, string> SetInformationSubOps = new Dictionary<int, string>
    {
        [4] = "SetBasicInformationFile", [10] = "SetRenameInformationFile", [11] = "SetLinkInformationFile",
        [13] = "SetDispositionInformationFile", [14] = "SetPositionInformationFile", [19] = "SetAllocationInformationFile",
        [20] = "SetEndOfFileInformationFile", [22] = "SetFileStreamInformation", [23] = "SetPipeInformation",
        [39] = "SetValidDataLengthInformationFile", [40] = "SetShortNameInformation",
        [64] = "SetDispositionInformationEx", [65] = "SetRenameInformationEx",
    }.ToFrozenDictionary();

    /// <summary>
    /// Volume query classes; the keys jump from 8 to 11.
    /// </summary>
    internal static readonly FrozenDictionary<int, string> QueryVolumeSubOps = new Dictionary<int, string>
    {
        [1] = "QueryInformationVolume", [2] = "QueryLabelInformationVolume", [3] = "QuerySizeInformationVolume",
        [4] = "QueryDeviceInformationVolume", [5] = "QueryAttributeInformationVolume", [6] = "QueryControlInformationVolume",
        [7] = "QueryFullSizeInformationVolume", [8] = "QueryObjectIdInformationVolume", [11] = "QuerySectorSizeInformationVolume",
    }.ToFrozenDictionary();

    /// <summary>
    /// Only three set-volume classes are named.
    /// </summary>
    internal static readonly FrozenDictionary<int, string> SetVolumeSubOps = new Dictionary<int, string>
    {
        [2] = "SetLabelInformationVolume", [6] = "SetControlInformationVolume", [8] = "SetObjectIdInformationVolume",
    }.ToFrozenDictionary();

    internal static readonly FrozenDictionary<int, string> DirectoryControlSubOps = new Dictionary<int, string>
    {
        [1] = "QueryDirectory", [2] = "NotifyChangeDirectory",
    }.ToFrozenDictionary();

    /// <summary>
    /// Lock sub-operations numbered 1 to 4.
    /// </summary>
    internal static readonly FrozenDictionary<int, string> LockSubOps = new Dictionary<int, string>
    {
        [1] = "LockFile", [2] = "UnlockFileSingle", [3] = "UnlockFileAll", [4] = "UnlockFileByKey",
    }.ToFrozenDictionary();

    /// <summary>
    /// Unlike the other sub-operation tables, this one starts at 0, so a zero minor code still gets
    /// a name.
    /// </summary>
    internal static readonly FrozenDictionary<int, string> PnpSubOps = new Dictionary<int, string>
    {
        [0] = "StartDevice", [1] = "QueryRemoveDevice", [2] = "RemoveDevice", [3] = "CancelRemoveDevice",
        [4] = "StopDevice", [5] = "QueryStopDevice", [6] = "CancelStopDevice", [7] = "QueryDeviceRelations",
        [8] = "QueryInterface", [9] = "QueryCapabilities", [10] = "QueryResources", [11] = "QueryResourceRequirements",
        [12] = "QueryDeviceText", [19] = "QueryId", [20] = "QueryPnpDeviceState", [23] = "SurpriseRemoval",
    }.ToFrozenDictionary();

    /// <summary>
    /// Keyed by uint to match the full 32-bit control codes compared as read.
    /// </summary>
    internal static readonly FrozenDictionary<uint, string> IoctlNames = new Dictionary<uint, string>
    {
        [0x00090028] = "FSCTL_IS_VOLUME_MOUNTED", [0x000900A8] = "FSCTL_GET_REPARSE_POINT",
        [0x000900A4] = "FSCTL_SET_REPARSE_POINT", [0x00090060] = "FSCTL_FILESYSTEM_GET_STATISTICS",
        [0x00090064] = "FSCTL_GET_NTFS_VOLUME_DATA", [0x0009006F] = "FSCTL_GET_RETRIEVAL_POINTERS",
        [0x000900EB] = "FSCTL_QUERY_ALLOCATED_RANGES", [0x00090073] = "FSCTL_GET_VOLUME_BITMAP",
        [0x000901AF] = "FSCTL_CREATE_OR_GET_OBJECT_ID", [0x0009009C] = "FSCTL_GET_OBJECT_ID",
        [0x00094264] = "FSCTL_OFFLOAD_READ", [0x0009003C] = "FSCTL_GET_COMPRESSION",
        [0x0009C040] = "FSCTL_SET_COMPRESSION", [0x000900C4] = "FSCTL_SET_SPARSE",
        [0x00110018] = "FSCTL_PIPE_WAIT", [0x0011C017] = "FSCTL_PIPE_TRANSCEIVE", [0x0011400C] = "FSCTL_PIPE_PEEK",
    }.ToFrozenDictionary();
}

internal sealed partial class ProcmonPmlEventDecoder
{
    /// <summary>
    /// A registry value's data as Procmon shows it: strings, numbers, the strings of a multi-string
    /// joined by ", ", other types as hex bytes (the first 16). Reads <paramref name="shownLength"/> of
    /// <paramref name="length"/> bytes after skipping <paramref name="skip"/>; null when the record
    /// does not hold them.
    /// </summary>
    private static string? RegistryData(ref ProcmonPmlSpanReader reader, uint type, uint length, uint shownLength, int skip)
    {
        // The try wraps every reader call, including Skip, so a decode failure anywhere in this
        // value gives null.
        try
        {
            reader.Skip(skip);
            // Clamps the shown length to the bytes left. For example, shownLength 40 with 10 bytes
            // remaining reads 10.
            var count = (int)Math.Min(shownLength, (uint)reader.Remaining);
            switch (type)
            {
                // Types 1, 2 and 6 all render as UTF-16 text.
                case 1 or 2 or 6:
                    // The mask drops an odd trailing byte so only whole code units are read (7
                    // bytes become 6, giving 3 chars). Trailing NULs are trimmed.
                    return reader.Utf16(count & ~1).TrimEnd('\0');
                // When fewer than 4 bytes are available, this guard fails and the value falls
                // through to the hex rendering below.
                case 4 when count >= 4:
                    return reader.U32().ToString(CultureInfo.InvariantCulture);
                case 5 when count >= 4:
                    // Byte-swaps the 32-bit read before formatting, so a raw read of 0x01000000
                    // prints as 1.
                    return System.Buffers.Binary.BinaryPrimitives.ReverseEndianness(reader.U32()).ToString(CultureInfo.InvariantCulture);
                // Needs 8 bytes for the 64-bit read; a shorter value is shown as hex instead.
                case 11 when count >= 8:
                    return reader.U64().ToString(CultureInfo.InvariantCulture);
                case 7:
                    // Empty entries, such as those from a double terminator, are dropped before
                    // joining.
                    return string.Join(", ", reader.MultiString(count).Where(s => s.Length > 0));
                // Type 0 renders as no data at all.
                case 0:
                    return null;
                default:
                    // Shows at most the first 16 bytes of any other type.
                    var bytes = reader.Bytes(Math.Min(count, 16));
                    // Hex is split into pairs joined by spaces, so bytes 0A 1B give "0A 1B". The "
                    // ..." marker depends on the full length, not on how many bytes were read.
                    return Convert.ToHexString(bytes).Chunk(2).Aggregate(new System.Text.StringBuilder(),
                        (sb, pair) => sb.Append(sb.Length > 0 ? " " : string.Empty).Append(pair)).ToString()
                        + (length > 16 ? " ..." : string.Empty);
            }
        }
        catch (ProcmonPmlDecodeException)
        {
            // Only ProcmonPmlDecodeException is caught here; any other exception still propagates
            // to the caller.
            return null;
        }
    }
}
