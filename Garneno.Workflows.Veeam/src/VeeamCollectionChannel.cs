namespace Garneno.Workflows.Veeam;

/// <summary>
/// Which transport a <see cref="VeeamFleetService"/> used to collect a host's
/// logs. Windows VBR servers are reached over the VBR agent's own SMB administrative
/// share; Linux VBR appliances are reached
/// over SSH/SCP as an EXPERIMENTAL path. Linux is NOT a first-class shipped feature:
/// the VBR Linux Installation Guide explicitly documents SSH as a session-only
/// troubleshooting surface requiring Internet Downloads=Allow, a consent change,
/// logout/login, and hardened port 22 -- all of which Garneno.Workflows.Veeam
/// preflight validates before any SSH/SCP collection, and failure remains
/// collection-only (never triage/report). Do not promote the Linux path without an
/// officially documented file-access channel (appliance case export or syslog).
/// </summary>
internal enum VeeamCollectionChannel
{
    /// <summary>
    /// Explicit values keep the numbers stable if the members are reordered or persisted.
    /// </summary>
    WindowsSmb = 0,
    /// <summary>
    /// Experimental only: a failure here must stay confined to collection and never affect triage
    /// or report output.
    /// </summary>
    LinuxSshExperimental = 1
}
