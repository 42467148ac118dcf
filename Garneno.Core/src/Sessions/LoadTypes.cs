using Garneno.Core.Models;

namespace Garneno.Core.Sessions;

/// <summary>
/// Per-source progress payload for the loader's progress reporting.
/// </summary>
/// <remarks>
/// A record, so later fields can be added without breaking existing
/// callers. <see cref="Phase"/> names the current loading phase.
/// </remarks>
public sealed record LoadProgress(
    Guid SourceId,
    string DisplayName,
    string Format,
    long LinesParsed,
    long BytesProcessed,
    long TotalBytes,
    string Phase);

/// <summary>
/// Per-source provenance handed to each <see cref="Models.Source"/> at
/// construction time. Carries the origin plus the optional requested
/// root and the parent archive of each path.
/// </summary>
/// <remarks>
/// The optional fields are nullable, so a source built without any
/// loader options still gets a coherent origin.
/// </remarks>
public sealed record LoadProvenance(
    SourceOrigin Origin,
    string? RequestedRoot = null,
    IReadOnlyDictionary<string, string>? ParentArchiveByPath = null);
