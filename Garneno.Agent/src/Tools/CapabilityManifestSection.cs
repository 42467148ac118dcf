namespace Garneno.Agent.Tools;

/// <summary>
/// One section of the capability manual: its topic header and body text.
/// </summary>
public sealed record CapabilityManifestSection(string Topic, string Content);
