using Garneno.Core.Analysis;
using Garneno.Core.Audit;

namespace Garneno.Core.Models;

/// <summary>
/// Everything an exported session report holds: the sources, the selected findings and issues,
/// and, set by the report builder, the audit trail, the conversation, the analysis provenance and
/// the digest and summary of the findings.
/// </summary>
public sealed record SessionReport(
    Guid SessionId,
    DateTimeOffset GeneratedAt,
    string Template,
    IReadOnlyList<LogSource> Sources,
    IReadOnlyList<FindingCard> SelectedCards,
    IReadOnlyList<ReportedIssue> Issues,
    IReadOnlyList<string> MaskingSummary)
{
    public IReadOnlyList<AuditEntry> AuditEntries { get; init; } = [];

    public string? AuditTrailNote { get; init; }

    public IReadOnlyList<ChatTranscriptEntry> ChatTranscript { get; init; } = [];

    public AnalysisProvenance? Provenance { get; init; }

    public string? Title { get; init; }

    public string? ExecutiveSummary { get; init; }

    public ReportIdentity? Identity { get; init; }

    public ReportEngagement? Engagement { get; init; }

    /// <summary>The findings as they stand at export; null when only the selection is reported.</summary>
    public IReadOnlyList<FindingCard>? ResultingCards { get; init; }

    /// <summary>The first pass's findings, before any follow-up changed them.</summary>
    public IReadOnlyList<FindingCard>? InitialCards { get; init; }

    public IssueAlignment? Alignment { get; init; }

    public ChartSpec? TimelineChart { get; init; }

    public IReadOnlyList<string> AnalysisWarnings { get; init; } = [];

    public ReportUsage? Usage { get; init; }

    public SessionDigest? Digest { get; init; }

    public ReportSessionSummary? SessionSummary { get; init; }
}
