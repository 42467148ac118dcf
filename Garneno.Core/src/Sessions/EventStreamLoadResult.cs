using Garneno.Core.Analysis;

namespace Garneno.Core.Sessions;

/// <summary>
/// Classification hint for an event stream.
/// </summary>
public sealed record EventStreamTypeHint(
    string Subtype,
    double Confidence,       // 0.0–1.0
    string? Description = null); // human-readable label for the subtype

/// <summary>
/// Result of loading an event stream into a <see cref="SessionContext"/>.
/// </summary>
public sealed record EventStreamLoadResult(
    SessionContext Context,
    Guid SourceId);
