namespace Garneno.Workflows.Veeam;

/// <summary>A managed server as Get-VBRServer describes it.</summary>
public sealed record VeeamServer(string Name, string Type, string? Description);

/// <summary>A backup proxy (VMware or Hyper-V); <see cref="HostName"/> is the server it runs on.</summary>
public sealed record VeeamProxy(string Name, string? HostName, string? Description);

/// <summary>A backup repository: its folder on <see cref="HostName"/>.</summary>
public sealed record VeeamRepository(string Name, string? Path, string? HostName, string? Description);
