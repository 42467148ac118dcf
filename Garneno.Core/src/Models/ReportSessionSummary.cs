/*
 * Pairs a findings summary with a flag marking whether that summary is stale.
 */
using Garneno.Core.Analysis;

namespace Garneno.Core.Models;

public sealed record ReportSessionSummary(FindingsSummary Summary, bool Stale);
