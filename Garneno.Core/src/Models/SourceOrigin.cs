namespace Garneno.Core.Models;

/// <summary>How a source entered the session; the second names are the same origins as other callers spell them.</summary>
public enum SourceOrigin
{
    Unknown = 0,
    OpenDialog,
    DragDrop,
    FolderScan,
    CliArgs,
    ProjectOpen,
    PastedText,
    Workflow,
    Converted,
    ChatRequest,
    OsEventChannel,
    WindowsDump,
    SyslogCapture,
    ArchiveMember,

    UnknownLocal = Unknown,
    File = OpenDialog,
    DroppedFile = DragDrop,
    CommandLine = CliArgs,
    RecoveryRestore = ProjectOpen,
    Paste = PastedText,
    LiveOs = OsEventChannel,
}
