namespace Garneno.Workflows.Veeam;

/// <summary>Username and password for one VBR host (SSH/SCP to a Linux appliance, or a remote runspace).</summary>
public sealed record VeeamCredential(string Username, string Password);
