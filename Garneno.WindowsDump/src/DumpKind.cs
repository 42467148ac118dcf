namespace Garneno.WindowsDump;

/// <summary>
/// What a Windows dump file holds. The first six name where Windows writes it; the next two are
/// what its header says. The short names are other names of the same kinds.
/// </summary>
public enum DumpKind
{
    Unknown = 0,
    CompleteMemory,
    KernelMemory,
    Minidump,
    LiveKernelMemory,
    AppCrashReport,
    AppCrashDump,

    /// <summary>Header starts with the user-mode minidump signature "MDMP".</summary>
    UserModeMinidump,

    /// <summary>Header starts with the kernel dump signature "PAGEDUMP" or "PAGEDU64".</summary>
    WindowsKernelDump,

    Full = CompleteMemory,
    Kernel = KernelMemory,
    Mini = Minidump,
    Live = LiveKernelMemory,
    UserMiniAppCrash = AppCrashDump,
    UserMiniAppHang = UserModeMinidump,
}
