using Garneno.Core.Models;

namespace Garneno.Core.Diagnostics;

/// <summary>One row in the <c>LoadRequests</c> table. Captures a single <c>LoadFilesAsync</c> invocation that passed
/// the empty-source pre-dispatch gate.</summary>
/// <param name="Origin">Source of the entries.</param>
/// <param name="RequestedCount">Number of paths in <c>LoadedSource.Paths</c> at entry (pre-expansion).</param>
/// <param name="PostExpansionCount">Number of file paths handed to the loader after path translation/validation/archive
/// expansion, before per-file open. Present so the trace always closes the arithmetic chain:
/// <c>RequestedCount → PostExpansionCount → LoadedCount/FailedCount</c>.</param>
/// <param name="LoadedCount">Number of files that opened successfully.</param>
/// <param name="FailedCount">Number of files whose try/catch failed.</param>
/// <param name="WarningCount">Number of warnings raised by the loader (could be 0 even when files opened — WARNING isn't
/// the same as failed).</param>
/// <param name="ArchiveExpansions">Nested list of per-archive expansion breadcrumbs. Empty when no archive paths were in
/// the request or no outer loop is wired up.</param>
public sealed record LoadRequestRecord(
    SourceOrigin Origin,
    int RequestedCount,
    int PostExpansionCount,
    int LoadedCount,
    int FailedCount,
    int WarningCount,
    System.Collections.Generic.IReadOnlyList<ArchiveExpansionRecord> ArchiveExpansions);
