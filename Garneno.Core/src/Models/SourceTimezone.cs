using System;

namespace Garneno.Core.Models;

/// <summary>
/// Captures the timezone context for a log source at parse time.
/// The Effective timezone is what <see cref="LogEvent.Timestamp"/> is interpreted in,
/// and is shown as the on-screen timezone in Output mode.
/// AllData mode always shows UTC.
/// </summary>
public sealed record SourceTimezone(
    TimeZoneInfo Declared,        // from log header; null = not declared
    TimeZoneInfo Inferred,        // best-guess if not declared; null = could not infer
    TimeZoneInfo UserOverride,    // user-set; null = no override
    TimeZoneInfo Effective,       // = UserOverride ?? Declared ?? Inferred ?? UTC
    TimezoneConfidence Confidence,
    string InferenceReason,       // human-readable, e.g. "boot-time correlation (±2 min)"
    bool IsAmbiguous = false      // true when multiple zones matched with similar confidence
);
