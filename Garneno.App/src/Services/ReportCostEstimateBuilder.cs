namespace Garneno.App.Services;

using Garneno.Core.Diagnostics;
using Garneno.Core.Models;
using Garneno.Llm;
using Garneno.Llm.Pricing;

/// <summary>
/// Folds a session's accumulated <see cref="ITokenLedger"/> into the GUI's static API-pricing cost line
/// (<see cref="ReportCostEstimate"/>) for a report export. Lives outside the main view-model so it can
/// be unit-tested on its own.
/// </summary>
public static class ReportCostEstimateBuilder
{
    /// <summary>
    /// Folds <paramref name="tokenLedger"/>'s per-<c>(Call kind, resolved model)</c> buckets into a single
    /// estimate, summing multiple buckets that resolve to the same wire model. Returns
    /// <see langword="null"/> when there is nothing meaningful to show — either the ledger has no
    /// non-zero buckets and no web searches, or pricing was unavailable for every model in use and no
    /// web search was run.
    /// </summary>
    /// <remarks>Cached input tokens are passed to
    /// <see cref="CostEstimator.EstimateUsd(long, long, long, ModelRates)"/> separately from the bucket's
    /// <see cref="TokenLedgerBucket.InputTokens"/>, so the estimator can price them at their own rate.
    /// <para>Uses one <see cref="IModelPricingResolver"/> for the whole report, so every row shares the
    /// same <see cref="IModelPricingResolver.SourceLabel"/>.</para></remarks>
    public static ReportCostEstimate? Build(ITokenLedger tokenLedger, IModelPricingResolver pricingResolver)
    {
        if (tokenLedger is null || pricingResolver is null)
        {
            return null;
        }

        // Buckets are keyed by wire id with ordinal comparison, so two resolved models that map to
        // the same wire id share one row, while ids differing only in case stay separate.
        var byModel = new Dictionary<string, (long Input, long Output, long Cached)>(StringComparer.Ordinal);
        foreach (var bucket in tokenLedger.SnapshotBuckets())
        {
            // All-zero buckets are skipped so they add no empty row and no spurious unpriced model
            // id.
            if (bucket.InputTokens == 0 && bucket.OutputTokens == 0 && bucket.CachedInputTokens == 0)
            {
                continue;
            }

            var wireId = ModelIdConventions.ToWireId(bucket.ResolvedModel);
            if (string.IsNullOrWhiteSpace(wireId))
            {
                // A blank wire id still gets its own row under this label, so its tokens are
                // priced or reported as unpriced rather than dropped.
                wireId = "(unknown)";
            }

            // A missing key yields (0, 0, 0), so the first bucket for a model starts from zero.
            // For example, buckets of (100, 20, 0) and (50, 5, 10) for one wire id give (150, 25,
            // 10).
            var (input, output, cached) = byModel.GetValueOrDefault(wireId);
            byModel[wireId] = (input + bucket.InputTokens, output + bucket.OutputTokens, cached + bucket.CachedInputTokens);
        }

        var lines = new List<ReportCostLine>();
        var unpricedModelIds = new List<string>();

        // Sorting by key gives a stable row order across exports, since dictionary enumeration
        // order is not a contract.
        foreach (var (wireId, (input, output, cached)) in byModel.OrderBy(kv => kv.Key, StringComparer.Ordinal))
        {
            var rates = pricingResolver.Resolve(wireId);
            if (rates is null)
            {
                // An unpriced model is listed by id but adds no cost line, so it cannot make the
                // estimate non-null on its own.
                unpricedModelIds.Add(wireId);
                continue;
            }

            lines.Add(new ReportCostLine(wireId, CostEstimator.EstimateUsd(input, output, cached, rates)));
        }

        var webSearchCount = tokenLedger.Totals.WebSearchRequests;
        if (webSearchCount > 0)
        {
            // Web search is billed as a separate per-request charge, not included in any per-model
            // token row above.
            lines.Add(new ReportCostLine(
                FormattableString.Invariant($"web search ({webSearchCount} request{(webSearchCount == 1 ? string.Empty : "s")})"),
                CostEstimator.EstimateWebSearchUsd(webSearchCount)));
        }

        // Only priced rows and the web-search row count here, so a ledger whose models are all
        // unpriced and which has no web searches returns null.
        if (lines.Count == 0)
        {
            return null;
        }

        return new ReportCostEstimate(lines, unpricedModelIds, pricingResolver.SourceLabel, pricingResolver.CatalogUpdatedUtc);
    }
}
