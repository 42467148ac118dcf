using Garneno.Core.Models;

namespace Garneno.Correlation;

/// <summary>
/// A single log event from one source, in a shape that spans formats.
/// The correlator builds a temporally-ordered stream of these.
/// </summary>
public sealed record UnifiedEvent(
    LineRef Ref,
    DateTimeOffset TimestampUtc,
    Severity? Severity,
    int? TemplateId,
    IReadOnlyList<EntityKey> EntityRefs);
