using System;
using System.Collections.Generic;
using Garneno.Core.Models;

namespace Garneno.Correlation;

/// <summary>
/// A candidate event that may be a plausible precursor (cause) for a symptom event.
/// </summary>
/// <param name="Ref">Pointer to the original log line.</param>
/// <param name="TimestampUtc">The candidate's UTC timestamp.</param>
/// <param name="TemplateId">Optional structural template identity.</param>
/// <param name="ConfidenceScore">Heuristic score from 0.0 (noise) to 1.0 (strong causal candidate).</param>
/// <param name="Reasons">Human-readable list of features that contributed to the score.</param>
public sealed record CausalCandidate(
    LineRef Ref,
    DateTimeOffset TimestampUtc,
    int? TemplateId,
    float ConfidenceScore,
    IReadOnlyList<string> Reasons);
