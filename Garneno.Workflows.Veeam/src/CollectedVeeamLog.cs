namespace Garneno.Workflows.Veeam;

/// <summary>One log file copied from a Veeam host into the local session folder.</summary>
/// <param name="HostName">Host the file came from.</param>
/// <param name="Role">"Server", "Proxy" or "Repository".</param>
/// <param name="SourcePath">Path of the file on the host (UNC or appliance path).</param>
/// <param name="LocalPath">Where the copy now sits.</param>
public sealed record CollectedVeeamLog(string HostName, string Role, string SourcePath, string LocalPath);
