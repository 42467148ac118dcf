using Garneno.Core.Models;

namespace Garneno.Core.Analysis;

/// <summary>
/// Deterministic context-free counts over a finished session's cards —
/// the input to the summarize-children synthesis passes. Disk-pure.
/// </summary>
public sealed record SessionDigest(
    int TotalFindings,
    IReadOnlyList<SeverityCount> SeverityCounts,
    int CrossSourceFindings,
    int FilesWithFindings,
    int TotalFiles,
    IReadOnlyList<DigestBlocker> Blockers);
