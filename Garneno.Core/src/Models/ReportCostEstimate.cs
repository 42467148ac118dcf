/*
 * Carries per-model dollar estimates, unpriced model names and pricing-catalog provenance for one
 * report.
 */
using Garneno.Core.Models;
using NodaTime;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
namespace Garneno.Core.Models;

public sealed record ReportCostEstimate(
    IReadOnlyList<ReportCostLine> PerModel,
    IReadOnlyList<string> UnpricedModels,
    string SourceLabel,
    DateTimeOffset CatalogUpdatedUtc)
{
    /// <summary>
    /// Recomputed from PerModel on every read; an empty list yields 0.
    /// </summary>
    public decimal TotalUsd => PerModel.Sum(line => line.EstimatedUsd);
}
