/*
 * Where a restored session came from: crash recovery, or opening a project.
 */
namespace Garneno.App.ViewModels;

public enum SessionRestoreOrigin
{
    CrashRecovery,
    ProjectOpen,
}
