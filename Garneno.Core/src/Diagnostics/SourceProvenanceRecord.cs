using Garneno.Core.Models;

namespace Garneno.Core.Diagnostics;

/// <summary>
/// One row of the source-provenance diagnostic report — describes a single
/// <see cref="SourceItem"/> as Garneno knows about it.
/// </summary>
/// <param name="SourceId">Stable id of the source within the active session.</param>
/// <param name="DisplayName">Display name.</param>
/// <param name="Origin">
/// How the source entered the corpus — see <see cref="SourceOrigin"/>.
/// </param>
/// <param name="RequestedPath">
/// User-supplied path that triggered the open, when known. Empty for freshly
/// spawned bundle children.
/// </param>
/// <param name="ParentArchivePath">
/// Source path of the parent archive when this row represents an extracted
/// bundle child. <c>null</c> for top-level sources.
/// </param>
/// <param name="AddedAtUtc">Timestamp the source was added to the session.</param>
/// <param name="SessionGeneration">
/// Session generation marker. Increments on each Replace-All action; preserved
/// on Append.
/// </param>
/// <param name="DuplicateOfSourceId">
/// Source id this row was deduped against during open. <c>null</c> when the
/// row is a real new arrival.
/// </param>
public sealed record SourceProvenanceRecord(
    Guid SourceId,
    string DisplayName,
    SourceOrigin Origin,
    string RequestedPath,
    string? ParentArchivePath,
    DateTimeOffset AddedAtUtc,
    int SessionGeneration,
    Guid? DuplicateOfSourceId);
