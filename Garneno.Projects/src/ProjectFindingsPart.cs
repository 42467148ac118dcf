/*
 * Groups a project's objective, finding cards, analysis provenance and summary into one immutable
 * value.
 */
using Garneno.Core.Analysis;
using Garneno.Core.Models;

namespace Garneno.Projects;

internal sealed record ProjectFindingsPart(
    string Objective,
    IReadOnlyList<FindingCard> Findings,
    AnalysisProvenance Provenance,
    FindingsSummary Summary);
