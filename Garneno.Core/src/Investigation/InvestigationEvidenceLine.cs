namespace Garneno.Core.Investigation;

/// <summary>
/// One evidence line for a model investigation hand-off (INV-8). The pure data needed to
/// ground a model answer in a specific artifact location: source NAME + 1-based line number + the
/// line text (the hand-off bounds its length).
/// </summary>
public sealed record InvestigationEvidenceLine(string SourceName, long LineNumber, string Text);
