namespace Garneno.App.Services;

/// <summary>
/// Explicit preflight taxonomy.
/// </summary>
public enum PreflightClass
{
    // Dump cases (single file)
    DumpExtension,          // .dmp/.mdmp/.hdmp ext (bitwise or DumpFile, exactly one)
    /// <summary>
    /// A .zip or .cab picked by extension alone, before any content check.
    /// </summary>
    ArchiveExtension,       // .zip/.cab at root level
    DumpUserMode,           // DumpFile=null + DumpExceptionStream present
    DumpKernel,             // BugCheckCode!=null AND no DumpExceptionStream
    /// <summary>
    /// The extension says dump, but the content is an archive.
    /// </summary>
    Compressed,             // .dmp is really a .zip/.cab with .dmp extension
    MisnamedArchive,        // Extension is not archive but content has PK/MSCF magic
    UnsupportedArchive,     // Archive with no primary/ or fw_logs/ subtree

    // Text case
    Text,                   // Extension non-archive, content starts not with PK/MSCF

    // Bonus cases
    Unreadable,             // File is unreadable, empty, or has disk error
    /// <summary>
    /// Office files share the PK magic, so they need their own class to avoid being treated as
    /// archives.
    /// </summary>
    OfficeDocument,         // .docx/.xlsx/.pptx with PK magic but not archive-shaped
}
