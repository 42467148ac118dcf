/*
 * Unknown is the zero default of both enums.
 */
namespace Garneno.Workflows.Veeam;

public enum VbrReleaseFamily
{
    Unknown,
    VBR12,
    VBR121,
    VBR13
}

public enum VbrDeploymentKind
{
    Unknown,
    WindowsServer,
    LinuxAppliance
}
