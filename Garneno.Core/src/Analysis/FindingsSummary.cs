namespace Garneno.Core.Analysis;

/// <summary>
/// The narrative summary of a session's findings, with the fingerprint and card count of the
/// findings it was written from (to tell when it has gone stale).
/// </summary>
public sealed record FindingsSummary(
    IReadOnlyList<string> NarrativeParagraphs,
    IReadOnlyList<SummaryHighlight> Highlights,
    string? CoverageNote,
    DateTimeOffset GeneratedAtUtc,
    string? TriggerPass,
    string ModelId,
    string FindingsFingerprint,
    int FindingsCountAtGeneration);
