namespace Garneno.Core.Models;

using System;
using System.Collections.Generic;

/// <summary>
/// Immutable entity aggregate snapshot. Combines bucket statistics (first/last seen,
/// total occurrences) with per-source breakdown.
/// </summary>
public sealed record Entity(
    EntityKey Key,
    string Type,
    string Value,
    DateTimeOffset FirstSeenUtc,
    DateTimeOffset LastSeenUtc,
    int TotalOccurrences,
    IReadOnlyDictionary<Guid, int> PerSourceCounts);
