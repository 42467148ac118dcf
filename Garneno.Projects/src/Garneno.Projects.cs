using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using Garneno.Core.Analysis;
using Garneno.Core.Audit;
using Garneno.Core.Models;

namespace Garneno.Projects;

/// <summary>
/// Small inspectable summary of a saved project's bundled session sections.
/// </summary>
public sealed record ProjectSessionManifest(int Findings, int ChatTurns, int AuditEntries);

/// <summary>
/// Outcome of preparing the bundled session state for a project.
/// <see cref="Notes"/> lets the caller render explicit messaging about
/// the session sections.
/// </summary>
public sealed record ProjectSessionRestore(
    int DocumentVersion,
    IReadOnlyList<string> Notes)
{
    /// <summary>
    /// Shared no-op result: document version 2 with no notes, so HasNotes is false and callers
    /// render no section messaging.
    /// </summary>
    public static ProjectSessionRestore None { get; } =
        new(2, Array.Empty<string>());

    /// <summary>
    /// Notes must not be null, otherwise reading Count here throws.
    /// </summary>
    public bool HasNotes => Notes.Count > 0;
}

/// <summary>
/// Result of replaying captured session sections back into a host's session
/// components on project open.
/// </summary>
public sealed record ProjectSessionRestoreResult(
    int FindingsRestored,
    int ChatTurnsRestored,
    int AuditEntriesRestored,
    IReadOnlyList<string> Notes)
{
    /// <summary>
    /// All counts are zero, so AnythingRestored is false; callers can return this when no section
    /// advanced a live session.
    /// </summary>
    public static ProjectSessionRestoreResult Nothing { get; } =
        new(0, 0, 0, Array.Empty<string>());

    /// <summary>True when at least one section actually advanced a live session.</summary>
    public bool AnythingRestored =>
        FindingsRestored > 0 || ChatTurnsRestored > 0 || AuditEntriesRestored > 0;
}

/// <summary>
/// Logical in-memory session state carried with a saved project.
/// </summary>
public sealed record ProjectSessionState(
    string? Objective,
    IReadOnlyList<FindingCard> Findings,
    AnalysisProvenance? Provenance,
    FindingsSummary? Summary,
    IReadOnlyList<ProjectChatTurn> ChatTurns,
    IReadOnlyList<AuditEntry> AuditEntries)
{
    /// <summary>
    /// Single shared instance; IsEmpty is true for it because every list has zero items and every
    /// optional section is null.
    /// </summary>
    public static ProjectSessionState Empty { get; } =
        new(
            Objective: null,
            Findings: Array.Empty<FindingCard>(),
            Provenance: null,
            Summary: null,
            ChatTurns: Array.Empty<ProjectChatTurn>(),
            AuditEntries: Array.Empty<AuditEntry>());

    /// <summary>
    /// Objective null counts as empty, but an empty-string objective does not, so a state holding
    /// only "" is still saved and restored as non-empty.
    /// </summary>
    public bool IsEmpty =>
        Objective is null
        && Findings.Count == 0
        && Provenance is null
        && Summary is null
        && ChatTurns.Count == 0
        && AuditEntries.Count == 0;

    /// <summary>Inspectable manifest summary for this in-memory state.</summary>
    public ProjectSessionManifest ToManifest() =>
        new(Findings.Count, ChatTurns.Count, AuditEntries.Count);
}
