/*
 * Describes one histogram window: its start, width, total count and per-severity counts.
 */
using System;
using System.Collections.Generic;
using Garneno.Core.Models;

namespace Garneno.Analytics;

/// <summary>
/// Record equality compares BySeverity by reference, not by its entries.
/// </summary>
public sealed record TimeBucket(
    DateTimeOffset Start,
    TimeSpan Width,
    int TotalCount,
    IReadOnlyDictionary<Severity, int> BySeverity);
