using System.Collections.Concurrent;
using System.Globalization;
using Garneno.Core.Analysis;
using Garneno.Core.Audit;
using Garneno.Core.Models;
using Garneno.Llm;
using Garneno.Llm.Pricing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Garneno.Agent.Analysis;

/// <summary>
/// Production <see cref="IExhaustiveAnalyzer"/> — the file-analysis + soak pillar.
/// Slices the session context into batches, runs EACH batch through the injected
/// <see cref="IFirstPassAnalyzer"/> (<c>AnalyzeAsync</c> over a template slice plus the
/// top-50 entity scope), merges the resulting <see cref="FindingCard"/>s through a
/// <see cref="FindingAccumulator"/>, and reports progress / appends audit entries as it
/// goes. Lifted from the Garneno.App <c>ExhaustiveAnalysisViewModel</c>:
/// the slicing math, the merge, and the diminishing-returns counter now live behind a
/// UI-free seam, with cost tracked as accumulated <see cref="decimal"/> USD (the
/// catalog's native money unit) per batch.
/// </summary>
public sealed partial class ExhaustiveAnalyzer : IExhaustiveAnalyzer
{
    /// <summary>Top-N entities per batch. Matches the previous contract (50).</summary>
    private const int EntitiesPerBatch = 50;

    /// <summary>
    /// Terminal audit <c>pricing_mode</c> values: which typed ceiling-pricing answer
    /// a run resolved to. Names only — never model ids or routing/tier decisions.
    /// </summary>
    internal const string PricingModeCatalog = "catalog";
    internal const string PricingModeConservativeBound = "conservative-upper-bound";
    internal const string PricingModeUnenforced = "unenforced-user-optin";

    private readonly IFirstPassAnalyzer _batchAnalyzer;
    private readonly IModelPricingResolver _pricingResolver;
    private readonly string _pricingModelId;
    private readonly IAuditLog _auditLog;
    private readonly ILogger<ExhaustiveAnalyzer> _logger;

    [ActivatorUtilitiesConstructor]
    public ExhaustiveAnalyzer(
        IFirstPassAnalyzer batchAnalyzer,
        IModelPricingResolver pricingResolver,
        string pricingModelId = "claude-sonnet-4-6",
        IAuditLog? auditLog = null,
        ILogger<ExhaustiveAnalyzer>? logger = null)
    {
        ArgumentNullException.ThrowIfNull(batchAnalyzer);
        ArgumentNullException.ThrowIfNull(pricingResolver);
        // Pricing needs a usable model id before any run can be priced.
        ArgumentException.ThrowIfNullOrWhiteSpace(pricingModelId);
        _batchAnalyzer = batchAnalyzer;
        _pricingResolver = pricingResolver;
        _pricingModelId = pricingModelId;
        // Audit and logging are optional. Without them, appends and log calls go nowhere.
        _auditLog = auditLog ?? NoOpAuditLog.Instance;
        _logger = logger ?? NullLogger<ExhaustiveAnalyzer>.Instance;
    }

    // ------------------------------------------------------------------
    // Slicing — public + pure so it's testable without a model.
    // ------------------------------------------------------------------

    /// <summary>
    /// Slices a session context into successive batches of up to
    /// <paramref name="batchSize"/> templates, each carrying the same
    /// top-50-by-occurrence entity slice. ALL templates are covered (none
    /// dropped); the final batch may hold fewer. A zero-template context yields
    /// no batches.
    /// </summary>
    public static IReadOnlyList<SessionContext> SliceIntoBatches(
        SessionContext context,
        int batchSize)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentOutOfRangeException.ThrowIfLessThan(batchSize, 1);

        // Returns before sorting. RunAsync then makes no batch calls and reports
        // "coverage-complete" with 0/0 batches.
        if (context.Templates.Count == 0)
            return Array.Empty<SessionContext>();

        // Templates are ordered by descending occurrence count, so earlier batches, which are the
        // ones most likely to run before a ceiling or dry-batch stop, hold the most frequent
        // templates. If counts tie, the order of the source sequence is kept.
        Template[] allTemplates = context.Templates
            .OrderByDescending(t => t.OccurrenceCount)
            .ToArray();

        // The same top entities are attached to every batch. They are chosen once from the whole
        // context, not per batch. Contexts with fewer than 50 entities pass all of them.
        Entity[] topEntities = context.Entities
            .OrderByDescending(e => e.TotalOccurrences)
            .Take(EntitiesPerBatch)
            .ToArray();

        var batches = new List<SessionContext>();
        for (int offset = 0; offset < allTemplates.Length; offset += batchSize)
        {
            // This is the final partial batch. For example, 120 templates with a batch size of 50
            // give batches of 50, 50 and 20.
            int count = Math.Min(batchSize, allTemplates.Length - offset);
            Template[] batchTemplates = new Template[count];
            Array.Copy(allTemplates, offset, batchTemplates, 0, count);
            // `with` copies every other member of the context unchanged, and only Templates and
            // Entities are replaced.
            batches.Add(context with
            {
                Templates = batchTemplates,
                Entities = topEntities,
            });
        }

        return batches;
    }

    // ------------------------------------------------------------------
    // IExhaustiveAnalyzer — the bounded sweep + soak driver.
    // ------------------------------------------------------------------
    public async Task RunAsync(
        SessionContext context,
        ExhaustiveAnalysisSettings settings,
        IProgress<ExhaustiveAnalysisProgress> progress,
        Func<IReadOnlyList<FindingCard>, Task> onBatchComplete,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(progress);
        ArgumentNullException.ThrowIfNull(onBatchComplete);

        IReadOnlyList<SessionContext> batches = SliceIntoBatches(context, settings.BatchSize);
        int totalBatches = batches.Count;
        // Preflight BEFORE started: an unpriced model either refuses to start,
        // resolves to a conservative catalog-maximum ceiling bound, or runs on
        // the explicit opt-in; a refusal reaches NO started audit entry and NO API call.
        CeilingPricing pricing = await ResolveCeilingPricingAsync(context, settings, ct).ConfigureAwait(false);
        var startSubject = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["batches"] = totalBatches.ToString(CultureInfo.InvariantCulture),
            ["batch_size"] = settings.BatchSize.ToString(CultureInfo.InvariantCulture),
            ["cost_ceiling_usd"] = settings.CostCeilingUsd.ToString(CultureInfo.InvariantCulture),
            ["pricing_model"] = pricing.WireModelId,
            ["pricing_mode"] = pricing.Mode,
        };
        // pricing_note is written only for the bound and opt-in modes. Catalog pricing carries an
        // empty note.
        if (pricing.Note.Length > 0)
            startSubject["pricing_note"] = pricing.Note;
        await _auditLog.AppendAsync(
            new AuditEntry(
                DateTimeOffset.UtcNow,
                Category: "exhaustive-analysis",
                Action: "started",
                Subject: BuildAuditSubject(context),
                Payload: startSubject),
            ct).ConfigureAwait(false);

        var accumulator = new FindingAccumulator();
        // Per-1M rates. For example, 200,000 input tokens at 3 plus 10,000 output tokens at 15
        // come to (600,000 + 150,000) / 1,000,000 = 0.75 USD.
        decimal inRate = pricing.InputRatePer1M;
        decimal outRate = pricing.OutputRatePer1M;

        int batchesCompleted = 0;
        int consecutiveDryBatches = 0;
        decimal estimatedCost = 0m;
        long totalInputTokens = 0, totalOutputTokens = 0;
        // Every exit path sets this; the value is what the audit + the terminal
        // progress report read.
        string stopReason = "coverage-complete";
        string failureReason = string.Empty;

        try
        {
            foreach (SessionContext batchContext in batches)
            {
                if (ct.IsCancellationRequested)
                {
                    stopReason = "cancelled";
                    return;
                }

                // The ceiling check runs before each batch's API call. A ceiling of zero or less
                // stops before the first batch, with zero batches completed. In unenforced mode
                // both rates are 0, so the cost stays at 0 and this check can only fire when the
                // ceiling is zero or less.
                if (estimatedCost >= settings.CostCeilingUsd)
                {
                    stopReason = "cost-ceiling";
                    return;
                }

                FirstPassResult batchResult = await _batchAnalyzer
                    .AnalyzeAsync(batchContext, ct)
                    .ConfigureAwait(false);

                // Per-batch cost and token coverage ride the result
                // across EVERY outcome — a failed call still burned real tokens.
                estimatedCost += EstimateCost(
                    batchResult.InputTokens, batchResult.OutputTokens, inRate, outRate);
                totalInputTokens += batchResult.InputTokens;
                totalOutputTokens += batchResult.OutputTokens;

                if (batchResult.SkipReason is { Length: > 0 } failure)
                {
                    // A typed batch failure STOPS the sweep: a batch that dies
                    // is never reported as complete coverage.
                    stopReason = "batch-failed";
                    failureReason = failure;
                    LogBatchFailed(batchesCompleted + 1, totalBatches, failure);
                    return;
                }

                (int findingsAdded, IReadOnlyList<FindingCard> changed) =
                    accumulator.Ingest(batchResult.Cards);

                // Only batches that succeed are counted. On a batch failure the completed count
                // stays at the number before the failed batch, which is why LogBatchFailed is
                // passed batchesCompleted + 1.
                batchesCompleted++;

                // The dry-batch counter resets on any batch that adds a finding, so diminishing
                // returns needs DiminishingReturnsBatches batches in a row that add nothing. A
                // setting of zero or less stops after the first successful batch.
                if (findingsAdded == 0)
                    consecutiveDryBatches++;
                else
                    consecutiveDryBatches = 0;

                // The callback receives only the cards this batch added or changed, not the full
                // accumulated set. If it throws, the sweep stops through the catch blocks.
                await onBatchComplete(changed).ConfigureAwait(false);

                progress.Report(new ExhaustiveAnalysisProgress(
                    batchesCompleted,
                    totalBatches,
                    accumulator.Count,
                    estimatedCost,
                    StopReason: string.Empty,
                    totalInputTokens,
                    totalOutputTokens,
                    PricingNote: pricing.Note,
                    FailureReason: string.Empty));

                // Checked again after the batch is counted and reported, so a batch that crosses
                // the ceiling still shows up in progress before the sweep stops. The ceiling is a
                // stop condition rather than a hard cap: one batch can push the total past it, and
                // only the next batch is prevented.
                if (estimatedCost >= settings.CostCeilingUsd)
                {
                    stopReason = "cost-ceiling";
                    return;
                }

                if (consecutiveDryBatches >= settings.DiminishingReturnsBatches)
                {
                    stopReason = "diminishing-returns";
                    return;
                }
            }
        }
        catch (OperationCanceledException)
        {
            stopReason = "cancelled";
            // swallowed — terminal progress is still reported
        }
        catch (Exception ex)
        {
            // A crash is a coverage-stop too, never complete.
            stopReason = "batch-failed";
            failureReason = ex.Message;
            // The exception is rethrown, but the finally block still runs first, so callers get
            // the terminal progress report and the completed audit line before seeing the
            // exception.
            throw;
        }
        finally
        {
            progress.Report(new ExhaustiveAnalysisProgress(
                batchesCompleted,
                totalBatches,
                accumulator.Count,
                estimatedCost,
                stopReason,
                totalInputTokens,
                totalOutputTokens,
                PricingNote: pricing.Note,
                FailureReason: failureReason));

            LogSweepComplete(batchesCompleted, totalBatches, accumulator.Count, stopReason);
            var completedSubject = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["batches_completed"] = batchesCompleted.ToString(CultureInfo.InvariantCulture),
                ["total_batches"] = totalBatches.ToString(CultureInfo.InvariantCulture),
                ["findings"] = accumulator.Count.ToString(CultureInfo.InvariantCulture),
                ["input_tokens"] = totalInputTokens.ToString(CultureInfo.InvariantCulture),
                ["output_tokens"] = totalOutputTokens.ToString(CultureInfo.InvariantCulture),
                ["estimated_cost_usd"] = estimatedCost.ToString(CultureInfo.InvariantCulture),
                ["pricing_mode"] = pricing.Mode,
                ["stop_reason"] = stopReason,
            };
            if (failureReason.Length > 0)
                completedSubject["failure_reason"] = failureReason;
            await _auditLog.AppendAsync(
                new AuditEntry(
                    DateTimeOffset.UtcNow,
                    Category: "exhaustive-analysis",
                    Action: "completed",
                    Subject: BuildAuditSubject(context),
                    Payload: completedSubject),
                // A cancelled/crashing sweep still owes its terminal audit line.
                CancellationToken.None).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Per-batch USD cost at the given in/out rates (catalog per-1M).
    /// </summary>
    internal static decimal EstimateCost(
        int inputTokens,
        int outputTokens,
        decimal inRatePer1M,
        decimal outRatePer1M) =>
        ((decimal)inputTokens * inRatePer1M + (decimal)outputTokens * outRatePer1M) / 1_000_000m;

    /// <summary>
    /// The one typed ceiling-pricing decision: exact catalog rates; else the
    /// CONSERVATIVE catalog-maximum bound — the run starts, warns, and accrues
    /// into EVERY cap check at that maximum (mode
    /// <see cref="PricingModeConservativeBound"/>, note names the choice); with
    /// ZERO priced rows the explicit run-without-ceiling opt-in is the ONLY
    /// continue (mode <see cref="PricingModeUnenforced"/>, cost 0); otherwise
    /// the named typed refusal (refused audit entry + typed exception) halts
    /// the run before any API call or started audit line. The Mode strings are
    /// words for the terminal pricing-mode audit category — never model ids.
    /// </summary>
    private sealed record CeilingPricing(
        string WireModelId,
        decimal InputRatePer1M,
        decimal OutputRatePer1M,
        string Mode,
        string Note);

    /// <summary>
    /// Resolves pricing in a fixed order: catalog rates for the model first, then the resolver's
    /// conservative maximum, then the opt-in. Refusal is the only outcome left after those.
    /// </summary>
    private async Task<CeilingPricing> ResolveCeilingPricingAsync(
        SessionContext context,
        ExhaustiveAnalysisSettings settings,
        CancellationToken ct)
    {
        // The configured id is converted to the wire form before lookup; that form is what gets
        // logged, audited and reported as pricing_model.
        string wireModelId = ModelIdConventions.ToWireId(_pricingModelId);
        ModelRates? rates = _pricingResolver.Resolve(wireModelId);
        if (rates is not null)
            return new CeilingPricing(
                wireModelId, rates.InputUsdPer1M, rates.OutputUsdPer1M, PricingModeCatalog, string.Empty);

        ConservativeCeilingRates? bound = _pricingResolver.ConservativeCeilingRates;
        if (bound is not null)
        {
            string note = string.Create(
                CultureInfo.InvariantCulture,
                $"conservative upper bound — {wireModelId} has no catalog price");
            LogUnpricedModelConservativeBound(wireModelId, bound.MaxInputUsdPer1M, bound.MaxOutputUsdPer1M);
            return new CeilingPricing(
                wireModelId,
                bound.MaxInputUsdPer1M,
                bound.MaxOutputUsdPer1M,
                PricingModeConservativeBound,
                note);
        }

        // The opt-in is consulted only when there is neither a catalog price nor a conservative
        // bound. If a bound exists, the ceiling is always enforced at that bound, even when
        // AllowRunWithoutCeiling is set.
        if (settings.AllowRunWithoutCeiling)
        {
            string note = string.Create(
                CultureInfo.InvariantCulture,
                $"cost ceiling NOT enforced — {wireModelId} has no catalog price and the catalog has no priced rows");
            LogCeilingUnenforcedOptIn(wireModelId);
            return new CeilingPricing(
                wireModelId, 0m, 0m, PricingModeUnenforced, note);
        }

        LogCeilingRefused(wireModelId);
        await _auditLog.AppendAsync(
            new AuditEntry(
                DateTimeOffset.UtcNow,
                Category: "exhaustive-analysis",
                Action: "refused",
                Subject: BuildAuditSubject(context),
                Payload: new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["pricing_model"] = wireModelId,
                    ["reason"] = "ceiling-unpriceable",
                    ["cost_ceiling_usd"] = settings.CostCeilingUsd.ToString(CultureInfo.InvariantCulture),
                }),
            ct).ConfigureAwait(false);
        // The refused audit entry is written before the throw, and uses the caller's token; if
        // that append is cancelled, the refusal surfaces as a cancellation instead of this
        // exception.
        throw ExhaustiveCeilingUnpriceableException.ForModel(wireModelId);
    }

    /// <summary>
    /// The audit subject names the analyzed source(s).
    /// </summary>
    private static string BuildAuditSubject(SessionContext context) =>
        context.Sources.Count switch
        {
            0 => "(no sources)",
            1 => context.Sources[0].DisplayName,
            int more => string.Create(
                CultureInfo.InvariantCulture,
                $"{more} sources ({context.Sources[0].DisplayName} + {more - 1} more)"),
        };

    [LoggerMessage(
        EventId = 7300,
        Level = LogLevel.Information,
        Message = "[exhaustive] sweep complete: {BatchesCompleted}/{TotalBatches} batches, {Findings} findings, stop={StopReason}")]
    private partial void LogSweepComplete(int batchesCompleted, int totalBatches, int findings, string stopReason);

    [LoggerMessage(
        EventId = 7301,
        Level = LogLevel.Warning,
        Message = "[exhaustive] {WireModelId} has no catalog price — ceiling accrues at the conservative catalog-maximum bound (${MaxInPer1M}/{MaxOutPer1M} per 1M in/out; can stop early, never overshoot)")]
    private partial void LogUnpricedModelConservativeBound(
        string wireModelId, decimal maxInPer1M, decimal maxOutPer1M);

    [LoggerMessage(
        EventId = 7302,
        Level = LogLevel.Warning,
        Message = "[exhaustive] cost ceiling NOT enforced for {WireModelId} (no catalog price, zero priced catalog rows) — running on the explicit user opt-in")]
    private partial void LogCeilingUnenforcedOptIn(string wireModelId);

    [LoggerMessage(
        EventId = 7303,
        Level = LogLevel.Warning,
        Message = "[exhaustive] refusing to start: cost ceiling cannot be enforced for {WireModelId} (no catalog price, zero priced catalog rows) and the run-without-ceiling opt-in is absent")]
    private partial void LogCeilingRefused(string wireModelId);

    [LoggerMessage(
        EventId = 7304,
        Level = LogLevel.Warning,
        Message = "[exhaustive] batch {Batch}/{TotalBatches} failed typed — stopping the sweep: {FailureReason}")]
    private partial void LogBatchFailed(int batch, int totalBatches, string failureReason);
}
