/*
 * Defines two archive size guard modes, FixedCaps (0) and DiskAware (1).
 */
namespace Garneno.Workflows.GlobalProtect;

public enum ArchiveSizeGuardMode
{
    FixedCaps = 0,
    DiskAware = 1,
}
