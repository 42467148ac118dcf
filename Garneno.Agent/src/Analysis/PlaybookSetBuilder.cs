/*
 * Declares two records for a playbook set build: a diagnostic per entry, and a result holding
 * playbook lookups by key and alias, diagnostics and rejection status.
 */
using System.Collections.Generic;
using Garneno.Core.Analysis;

namespace Garneno.Agent.Analysis;

internal sealed record PlaybookSetDiagnostic(
    string EntryName,
    string Key,
    PlaybookSetEntryStatus Status,
    string Detail);

/// <summary>
/// The record does not tie RejectReason to Rejected; either combination can be constructed.
/// </summary>
internal sealed record PlaybookSetBuildResult(
    IReadOnlyDictionary<string, AnalysisPlaybook> ByKey,
    IReadOnlyDictionary<string, AnalysisPlaybook> ByAlias,
    IReadOnlyList<PlaybookSetDiagnostic> Diagnostics,
    bool Rejected,
    string? RejectReason);
