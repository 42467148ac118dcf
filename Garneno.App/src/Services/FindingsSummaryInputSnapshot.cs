/*
 * Inputs captured once per generation: cards, digest sources, issue alignment and objective.
 */
using System.Collections.Generic;
using Garneno.Core.Analysis;
using Garneno.Core.Models;

namespace Garneno.App.Services;

public sealed record FindingsSummaryInputSnapshot(
    IReadOnlyList<FindingCard> Cards,
    IReadOnlyList<DigestSourceInfo> Sources,
    IssueAlignment Alignment,
    string Objective);
