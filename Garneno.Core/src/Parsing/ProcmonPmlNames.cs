/*
 * Turns numeric fields into display text using two kinds of table. String arrays map a position to
 * a name, and (flag, name) arrays map bit masks to names. MaskString walks a flag table in order
 * and removes each matched flag's bits from the mask, so the order of entries decides which label
 * a bit ends up under. MaskRemainder gives back the bits that no fully matched flag covers. Access
 * first widens four high bits through a generic table and then formats with MaskString. NameOr
 * indexes a string array, with a bounds check and a fallback.
 */
using System.Text;

namespace Garneno.Core.Parsing;

internal static class ProcmonPmlNames
{
    /// <summary>
    /// In a plain string table like this, an entry's position is its index when read through
    /// NameOr. Inserting or reordering entries therefore shifts the name returned for every later
    /// index.
    /// </summary>
    internal static readonly string[] ProcessOperations =
    [
        "Process Defined", "Process Create", "Process Exit", "Thread Create", "Thread Exit",
        "Load Image", "Thread Profile", "Process Start", "Process Statistics", "System Statistics"
    ];

    internal static readonly string[] RegistryOperations =
    [
        "RegOpenKey", "RegCreateKey", "RegCloseKey", "RegQueryKey", "RegSetValue",
        "RegQueryValue", "RegEnumValue", "RegEnumKey", "RegSetInfoKey", "RegDeleteKey",
        "RegDeleteValue", "RegFlushKey", "RegLoadKey", "RegUnloadKey", "RegRenameKey",
        "RegQueryMultipleValueKey", "RegSetKeySecurity", "RegQueryKeySecurity"
    ];

    internal static readonly string[] NetworkOperations =
    [
        "Unknown", "Other", "Send", "Receive", "Accept", "Connect", "Disconnect", "Reconnect", "Retransmit", "TCPCopy"
    ];

    internal static readonly string[] ProfilingOperations = ["Thread Profiling", "Process Profiling", "Debug Output Profiling"];

    internal static readonly string[] FileSystemFriendly =
    [
        "VolumeDismount", "VolumeMount", "FASTIO_MDL_WRITE_COMPLETE", "WriteFile", "FASTIO_MDL_READ_COMPLETE",
        "ReadFile", "QueryOpen", "FASTIO_CHECK_IF_POSSIBLE", "IRP_MJ_12", "IRP_MJ_11", "IRP_MJ_10", "IRP_MJ_9",
        "IRP_MJ_8", "FASTIO_NOTIFY_STREAM_FO_CREATION", "FASTIO_RELEASE_FOR_CC_FLUSH", "FASTIO_ACQUIRE_FOR_CC_FLUSH",
        "FASTIO_RELEASE_FOR_MOD_WRITE", "FASTIO_ACQUIRE_FOR_MOD_WRITE", "FASTIO_RELEASE_FOR_SECTION_SYNCHRONIZATION",
        "CreateFileMapping", "CreateFile", "CreatePipe", "IRP_MJ_CLOSE", "ReadFile", "WriteFile",
        "QueryInformationFile", "SetInformationFile", "QueryEAFile", "SetEAFile", "FlushBuffersFile",
        "QueryVolumeInformation", "SetVolumeInformation", "DirectoryControl", "FileSystemControl", "DeviceIoControl",
        "InternalDeviceIoControl", "Shutdown", "LockUnlockFile", "CloseFile", "CreateMailSlot", "QuerySecurityFile",
        "SetSecurityFile", "Power", "SystemControl", "DeviceChange", "QueryFileQuota", "SetFileQuota", "PlugAndPlay"
    ];

    internal static readonly string[] FileSystemAdvanced =
    [
        "IRP_MJ_VOLUME_DISMOUNT", "IRP_MJ_VOLUME_MOUNT", "FASTIO_MDL_WRITE_COMPLETE", "FASTIO_PREPARE_MDL_WRITE",
        "FASTIO_MDL_READ_COMPLETE", "FASTIO_MDL_READ", "FASTIO_NETWORK_QUERY_OPEN", "FASTIO_CHECK_IF_POSSIBLE",
        "IRP_MJ_12", "IRP_MJ_11", "IRP_MJ_10", "IRP_MJ_9", "IRP_MJ_8", "FASTIO_NOTIFY_STREAM_FO_CREATION",
        "FASTIO_RELEASE_FOR_CC_FLUSH", "FASTIO_ACQUIRE_FOR_CC_FLUSH", "FASTIO_RELEASE_FOR_MOD_WRITE",
        "FASTIO_ACQUIRE_FOR_MOD_WRITE", "FASTIO_RELEASE_FOR_SECTION_SYNCHRONIZATION",
        "FASTIO_ACQUIRE_FOR_SECTION_SYNCHRONIZATION", "IRP_MJ_CREATE", "IRP_MJ_CREATE_NAMED_PIPE", "IRP_MJ_CLOSE",
        "IRP_MJ_READ", "IRP_MJ_WRITE", "IRP_MJ_QUERY_INFORMATION", "IRP_MJ_SET_INFORMATION", "IRP_MJ_QUERY_EA",
        "IRP_MJ_SET_EA", "IRP_MJ_FLUSH_BUFFERS", "IRP_MJ_QUERY_VOLUME_INFORMATION", "IRP_MJ_SET_VOLUME_INFORMATION",
        "IRP_MJ_DIRECTORY_CONTROL", "IRP_MJ_FILE_SYSTEM_CONTROL", "IRP_MJ_DEVICE_CONTROL",
        "IRP_MJ_INTERNAL_DEVICE_CONTROL", "IRP_MJ_SHUTDOWN", "IRP_MJ_LOCK_CONTROL", "IRP_MJ_CLEANUP",
        "IRP_MJ_CREATE_MAILSLOT", "IRP_MJ_QUERY_SECURITY", "IRP_MJ_SET_SECURITY", "IRP_MJ_POWER",
        "IRP_MJ_SYSTEM_CONTROL", "IRP_MJ_DEVICE_CHANGE", "IRP_MJ_QUERY_QUOTA", "IRP_MJ_SET_QUOTA", "IRP_MJ_PNP"
    ];

    /// <summary>
    /// Index 0 holds an empty string, so a zero code reads as empty text rather than falling back.
    /// The same holds for LockIrp and Priority.
    /// </summary>
    internal static readonly string[] LockFastIo =
        ["", "FASTIO_LOCK", "FASTIO_UNLOCK_SINGLE", "FASTIO_UNLOCK_ALL", "FASTIO_UNLOCK_ALL_BY_KEY"];

    internal static readonly string[] LockIrp =
        ["", "IRP_MN_LOCK", "IRP_MN_UNLOCK_SINGLE", "IRP_MN_UNLOCK_ALL", "IRP_MN_UNLOCK_ALL_BY_KEY"];

    /// <summary>
    /// Access reads these four masks in order for bits 0x80000000, 0x40000000, 0x20000000 and
    /// 0x10000000. Each value also appears in RegistryAccess: 0x20019 is "Read", 0x20006 is "Write"
    /// and 0xF003F is "All Access".
    /// </summary>
    internal static readonly uint[] RegistryGeneric =
        [0x20019, 0x20006, 0x20019, 0xF003F];

    /// <summary>
    /// This is the file counterpart of RegistryGeneric, read by Access in the same order. In
    /// FileAccess these values are "Generic Read", "Generic Write", "Generic Execute" and "All
    /// Access".
    /// </summary>
    internal static readonly uint[] FileGeneric =
        [0x120089, 0x120116, 0x1200A0, 0x1F01FF];

    /// <summary>
    /// Composite masks come before the single bits they contain. MaskString therefore names a full
    /// composite once and clears its bits before the parts are checked. Example: 0x20019 matches
    /// "Read" and leaves nothing for "Query Value" or "Enumerate Sub Keys".
    /// </summary>
    internal static readonly (uint flag, string name)[] RegistryAccess =
    [
        (0xF003F, "All Access"), (0x2001F, "Read/Write"), (0x20019, "Read"), (0x20006, "Write"), (0x1, "Query Value"),
        (0x2, "Set Value"), (0x4, "Create Sub Key"), (0x8, "Enumerate Sub Keys"), (0x10, "Notify"),
        (0x20, "Create Link"), (0x300, "WOW64_Res"), (0x200, "WOW64_32Key"), (0x100, "WOW64_64Key"),
        (0x10000, "Delete"), (0x20000, "Read Control"), (0x40000, "Write DAC"), (0x80000, "Write Owner"),
        (0x100000, "Synchronize"), (0x1000000, "Access System Security"), (0x2000000, "Maximum Allowed")
    ];

    /// <summary>
    /// Trace for 0x120089. The masks 0x1F01FF, 0x1201BF, 0x12019F and 0x1200A9 each need bits that
    /// 0x120089 lacks, and 0x1201B6 matches only partly. "Generic Read" then matches exactly and
    /// clears the mask to 0, so the result is just "Generic Read" and no single-bit names are
    /// added.
    /// </summary>
    internal static readonly (uint flag, string name)[] FileAccess =
    [
        (0x1F01FF, "All Access"), (0x1201BF, "Generic Read/Write/Execute"), (0x12019F, "Generic Read/Write"),
        (0x1200A9, "Generic Read/Execute"), (0x1201B6, "Generic Write/Execute"), (0x120089, "Generic Read"),
        (0x120116, "Generic Write"), (0x1200A0, "Generic Execute"), (0x1, "Read Data/List Directory"),
        (0x2, "Write Data/Add File"), (0x4, "Append Data/Add Subdirectory/Create Pipe Instance"), (0x8, "Read EA"),
        (0x10, "Write EA"), (0x20, "Execute/Traverse"), (0x40, "Delete Child"), (0x80, "Read Attributes"),
        (0x100, "Write Attributes"), (0x10000, "Delete"), (0x20000, "Read Control"), (0x40000, "Write DAC"),
        (0x80000, "Write Owner"), (0x100000, "Synchronize"), (0x1000000, "Access System Security"),
        (0x2000000, "Maximum Allowed")
    ];

    internal static readonly (uint flag, string name)[] CreateOptions =
    [
        (0x1, "Directory"), (0x2, "Write Through"), (0x4, "Sequential Access"), (0x8, "No Buffering"),
        (0x10, "Synchronous IO Alert"), (0x20, "Synchronous IO Non-Alert"), (0x40, "Non-Directory File"),
        (0x80, "Create Tree Connection"), (0x100, "Complete If Oplocked"), (0x200, "No EA Knowledge"),
        (0x400, "Open for Recovery"), (0x800, "Random Access"), (0x1000, "Delete On Close"), (0x2000, "Open By ID"),
        (0x4000, "Open For Backup"), (0x8000, "No Compression"), (0x100000, "Reserve OpFilter"),
        (0x200000, "Open Reparse Point"), (0x400000, "Open No Recall"), (0x800000, "Open For Free Space Query"),
        (0x10000, "Open Requiring Oplock"), (0x20000, "Disallow Exclusive")
    ];

    /// <summary>
    /// The combined 0x180000 entry comes before 0x80000 and 0x100000. When both bits are set they
    /// produce one label, and the separate entries no longer match.
    /// </summary>
    internal static readonly (uint flag, string name)[] Attributes =
    [
        (0x1, "R"), (0x2, "H"), (0x4, "S"), (0x10, "D"), (0x20, "A"), (0x40, "D"), (0x80, "N"), (0x100, "T"),
        (0x200, "SF"), (0x400, "RP"), (0x800, "C"), (0x1000, "O"), (0x2000, "NCI"), (0x4000, "E"), (0x10000, "V"),
        (0x180000, " 0x180000"), (0x80000, " 0x80000"),
        (0x100000, " 0x100000")
    ];

    internal static readonly (uint flag, string name)[] ShareMode =
        [(0x1, "Read"), (0x2, "Write"), (0x4, "Delete")];

    internal static readonly (uint flag, string name)[] IoFlags =
    [
        (0x10, "Buffered"), (0x1, "Non-cached"), (0x2, "Paging I/O"), (0x4, "Synchronous"),
        (0x40, "Synchronous Paging I/O"), (0x400000, "Write Through")
    ];

    /// <summary>
    /// NameOr returns the fallback for indexes below 0 or above 5.
    /// </summary>
    internal static readonly string[] Priority = ["", "Very Low", "Low", "Normal", "High", "Critical"];

    internal static readonly (uint flag, string name)[] SecurityInformation =
    [
        (0x1, "Owner"), (0x2, "Group"), (0x4, "DACL"), (0x8, "SACL"), (0x10, "Label"), (0x20, "Attribute"),
        (0x40, "Scope"), (0x80, "Process Trust Label"), (0x10000, "Backup"), (0x80000000, "DACL Protected"),
        (0x40000000, "SACL Protected"), (0x20000000, "DACL Unprotected"), (0x10000000, "SACL Unprotected")
    ];

    internal static readonly (uint flag, string name)[] NotifyFilter =
    [
        (0x1, "FILE_NOTIFY_CHANGE_FILE_NAME"), (0x2, "FILE_NOTIFY_CHANGE_DIR_NAME"), (0x3, "FILE_NOTIFY_CHANGE_NAME"),
        (0x4, "FILE_NOTIFY_CHANGE_ATTRIBUTES"), (0x8, "FILE_NOTIFY_CHANGE_SIZE"), (0x10, "FILE_NOTIFY_CHANGE_LAST_WRITE"),
        (0x20, "FILE_NOTIFY_CHANGE_LAST_ACCESS"), (0x40, "FILE_NOTIFY_CHANGE_CREATION"),
        (0x80, "FILE_NOTIFY_CHANGE_EA"), (0x100, "FILE_NOTIFY_CHANGE_SECURITY"),
        (0x200, "FILE_NOTIFY_CHANGE_STREAM_NAME"), (0x400, "FILE_NOTIFY_CHANGE_STREAM_SIZE"),
        (0x800, "FILE_NOTIFY_CHANGE_STREAM_WRITE")
    ];

    internal static readonly (uint flag, string name)[] DispositionFlags =
    [
        (0x1, "FILE_DISPOSITION_DELETE"), (0x2, "FILE_DISPOSITION_POSIX_SEMANTICS"),
        (0x4, "FILE_DISPOSITION_FORCE_IMAGE_SECTION_CHECK"), (0x8, "FILE_DISPOSITION_ON_CLOSE"),
        (0x10, "FILE_DISPOSITION_IGNORE_READONLY_ATTRIBUTE")
    ];

    internal static readonly (uint flag, string name)[] RenameFlags =
    [
        (0x1, "FILE_RENAME_REPLACE_IF_EXISTS"), (0x2, "FILE_RENAME_POSIX_SEMANTICS"),
        (0x4, "FILE_RENAME_SUPPRESS_PIN_STATE_INHERITANCE"), (0x8, "FILE_RENAME_SUPPRESS_STORAGE_RESERVE_INHERITANCE"),
        (0x40, "FILE_RENAME_IGNORE_READONLY_ATTRIBUTE")
    ];

    internal static readonly (uint flag, string name)[] FileSystemAttributes =
    [
        (0x2, "Case Preserved"), (0x1, "Case Sensitive"), (0x4, "Unicode"), (0x8, "ACLs"), (0x10, "Compression"),
        (0x40000, "Named Streams"), (0x20000, "EFS"), (0x10000, "Object IDs"), (0x80, "Reparse Points"),
        (0x40, "Sparse Files"), (0x20, "Quotas"), (0x200000, "Transactions")
    ];

    internal static readonly string[] Disposition = ["Supersede", "Open", "Create", "OpenIf", "Overwrite", "OverwriteIf"];

    internal static readonly string[] OpenResult = ["Superseded", "Opened", "Created", "Overwritten", "Exists", "DoesNotExist"];

    internal static readonly string[] RegistryTypes =
    [
        "REG_NONE", "REG_SZ", "REG_EXPAND_SZ", "REG_BINARY", "REG_DWORD", "REG_DWORD_BIG_ENDIAN", "REG_LINK",
        "REG_MULTI_SZ", "REG_RESOURCE_LIST", "REG_FULL_RESOURCE_DESCRIPTOR", "REG_RESOURCE_REQUIREMENTS_LIST", "REG_QWORD"
    ];

    internal static readonly string[] KeyInformationClass =
        ["Basic", "Node", "Full", "Name", "Cached", "Flags", "Virtualization", "HandleTags", "Trust", "Layer"];

    /// <summary>
    /// Builds a list of names for flags whose bits are all present in mask, in table order, joined
    /// by separator. The result is an empty string when nothing matches, including when mask is 0.
    /// </summary>
    internal static string MaskString(uint mask, (uint flag, string name)[] table, string separator)
    {
        var sb = new StringBuilder();

        foreach ((uint flag, string name) info in table)
        {
            uint flag = info.flag;
            // A zero flag would pass the all-bits test for any mask, so it is skipped. A flag
            // matched only in part is also skipped.
            if (flag == 0 || (mask & flag) != flag) continue;
            if (sb.Length > 0) sb.Append(separator);
            sb.Append(info.name);
            // Removing the matched bits stops a later entry that shares them from being listed
            // again. This is why composite entries must come first.
            mask &= ~flag;
        }

        return sb.ToString();
    }

    /// <summary>
    /// Clears the bits of every flag fully present in mask and returns what is left, meaning bits
    /// that have no name in the table. Example with ShareMode: 0x9 loses "Read" (0x1) and returns
    /// 0x8.
    /// </summary>
    internal static uint MaskRemainder(uint mask, (uint flag, string name)[] table)
    {
        foreach ((uint flag, _) in table) if ((mask & flag) == flag) mask &= ~flag;

        return mask;
    }

    internal static string Access(uint mask, uint[] generic, (uint flag, string name)[] table)
    {
        // Each of the top four bits ORs in the matching generic mask. The high bit itself stays
        // set. Example with the registry tables: 0x80000000 becomes 0x80020019, MaskString yields
        // "Read", and 0x80000000 is left over without a name.
        if ((mask & 0x80000000) != 0) mask |= generic[0];
        if ((mask & 0x40000000) != 0) mask |= generic[1];
        if ((mask & 0x20000000) != 0) mask |= generic[2];
        if ((mask & 0x10000000) != 0) mask |= generic[3];

        string text = MaskString(mask, table, ", ");
        // The text is "None" plus the widened mask in hex only when no flag matched, for example
        // "None 0x0" when mask is 0.
        return text.Length > 0 ? text : FormattableString.Invariant($"None 0x{mask:x}");
    }

    /// <summary>
    /// Takes a long so that wide or signed codes can be range-checked without a cast. An index that
    /// is negative or at or past the array length returns fallback instead of throwing.
    /// </summary>
    internal static string NameOr(string[] names, long index, string fallback)
    {
        return index < 0 || index >= names.Length ? fallback : names[index];
    }
}
