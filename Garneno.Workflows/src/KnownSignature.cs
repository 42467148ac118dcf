namespace Garneno.Workflows;

/// <summary>A known problem of a workflow's domain, recognised by a regular expression over a line.</summary>
public sealed record KnownSignature(string Id, string Pattern, string Description, SignatureSeverity Severity);
