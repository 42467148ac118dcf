namespace Garneno.Core.Analysis;

/// <summary>One loaded source as the session digest sees it: admitted or skipped, and read fully or partly.</summary>
public sealed record DigestSourceInfo(Guid SourceId, string DisplayName, bool Admitted, bool Partial, string? BlockerReason);

/// <summary>A source that was skipped or only partly read, and why.</summary>
public sealed record DigestBlocker(string DisplayName, string Reason, bool Partial);
