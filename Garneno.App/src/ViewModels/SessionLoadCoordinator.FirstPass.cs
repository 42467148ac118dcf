using System.Globalization;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using Garneno.Agent.Analysis;
using Garneno.App.Services;
using Garneno.Config;
using Garneno.Core.Analysis;
using Garneno.Core.Audit;
using Garneno.Core.Diagnostics;
using Garneno.Core.Models;
using Garneno.Correlation;
using Garneno.Llm;
using Garneno.Llm.Knobs;
using Garneno.WindowsDump;
using Microsoft.Extensions.Logging;
using Garneno.Storage.Settings;

namespace Garneno.App.ViewModels;

public sealed partial class SessionLoadCoordinator : ObservableObject
{
    private async Task<FirstPassResult> RunFirstPassAsync(
        IFirstPassAnalyzer analyzer,
        SessionContext context,
        IExhaustiveAnalyzer? exhaustiveEngine,
        AppSettings settings,
        CancellationToken ct,
        PhaseScope? parentScope = null,
        bool allowExhaustiveRunWithoutCeiling = false,
        IReadOnlyList<AnalysisWarning>? prependWarnings = null)
    {
        if (!_aiStatus.IsAiOff)
        {
            MarkLlmSpend();
        }

        // Captured before any await so the post-pass and progress checks can tell whether the
        // session changed underneath this run.
        var generation = Volatile.Read(ref _sessionGeneration);
        // Local mirrors preserve the pre-unification gate semantics: the explicit
        // engine (RerunFirstPassAsync prefers _exhaustiveAnalyzer) presence signals
        // the exhaustive intent, overriding a concurrently-toggled setting.
        var exhaustive = exhaustiveEngine is not null || settings.ExhaustiveAnalysisEnabled;
        var exhaustiveEngineToUse = exhaustiveEngine ?? _exhaustiveAnalyzer;
        // Playbooks ride exhaustive passes only (single-pass keeps the system default prompt).
        if (exhaustiveEngine is null && exhaustive && _activePlaybookPrompt is { } playbookPrompt)
        {
            var policy = ExhaustiveAnalysisSettingsFactory.FromAppSettings(settings);
            var playbookAnalyzer = new FirstPassAnalyzer(
                _llmProvider,
                playbookPrompt,
                maxOutputTokens: policy.MaxOutputTokensPerBatch,
                auditLog: _auditLog,
                guidanceAddendum: _activePlaybookGuidance,
                logger: _logger,
                purpose: LlmPurpose.ExhaustiveAnalysisBatch);
            settings.PurposeModelOverrides.TryGetValue(nameof(LlmPurpose.ExhaustiveAnalysisBatch), out var playbookModel);
            // Model resolution order: per-purpose override from settings, then the catalog default
            // for the batch purpose, then the fixed fallback id.
            playbookModel ??= LoadSynthesisCatalog()?.GetDefault(LlmPurpose.ExhaustiveAnalysisBatch)?.ModelId
                ?? "claude-sonnet-5";
            analyzer = playbookAnalyzer;
            exhaustiveEngineToUse = new ExhaustiveAnalyzer(
                playbookAnalyzer,
                PricingResolverForTests ?? UnpricedPricingResolver.Instance,
                playbookModel,
                _auditLog);
        }
        // Unified catalog: a healthy run plans hypothesis groups on BOTH pass
        // lanes (single-pass reasons per group; the exhaustive lane adds
        // batching + cost/coverage). Only an AI-off run — no prompt to
        // reason against — keeps the whole-source single pass.
        var detectedSubtypes = exhaustive || _aiStatus.IsAiOff
            ? null
            : CollectDetectedSubtypes();
        // Exhaustive and AI-off runs always get one whole-context chunk with no subtype grouping,
        // so chunked stays false for them.
        var groups = exhaustive || _aiStatus.IsAiOff
            ? new[] { new FirstPassChunk(context, null) }
            : FirstPassChunkPlanner.Plan(context, detectedSubtypes);
        // Objective-aware dispatch order: hypotheses whose terms the investigation
        // objective names run FIRST, order-preserving within hit/miss — a no-op for
        // a plain diagnostic objective or none at all.
        var objectiveHitGroupCount = 0;
        // The objective reorder is chunked-lane machinery; a whole-source pass
        // (single-pass AND exhaustive) has no group order to manipulate.
        var chunked = !exhaustive && groups.Count > 1;
        // Cleared every run so a timing from an earlier pass is never reported for this one.
        ObjectiveFirstHitCompleteMs = null;
        if (!string.IsNullOrEmpty(context.UserObjective))
        {
            // The scan runs on every lane so the audit entry records term hits, but only the
            // chunked lane adopts the reordered plan and the hit-group count.
            var scan = ObjectiveTermScan.Reorder(groups, context.UserObjective!);
            if (chunked)
            {
                groups = scan.Plan;
                objectiveHitGroupCount = scan.HitBearingGroupCount;
            }
            // Fire-and-forget with CancellationToken.None: the audit write neither delays dispatch
            // nor is dropped when the pass is cancelled.
            _ = _auditLog.AppendAsync(new AuditEntry(
                _timeProvider.GetUtcNow(),
                "first-pass",
                "objective-applied",
                "investigation-objective",
                new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["distinctTerms"] = scan.MatchedTermCount.ToString(CultureInfo.InvariantCulture),
                    ["termHits"] = scan.TotalHits.ToString(CultureInfo.InvariantCulture),
                    ["groupsReordered"] = (chunked ? scan.GroupsMoved : 0).ToString(CultureInfo.InvariantCulture),
                    ["firstHitGroupDispatchIndex"] = (chunked && scan.HitBearingGroupCount > 0 ? 0 : -1)
                        .ToString(CultureInfo.InvariantCulture),
                    ["noLiteralMatches"] = scan.NoLiteralMatches ? "true" : "false",
                }), CancellationToken.None);
        }

        // Wire phase timings (see /docs/specs/session-instrumentation.md): one
        // child scope per pipeline stage; each pass records which path it took.
        // The heartbeat ticker is the TTFC feedback half — keep-alive only while
        // a stage is in flight, never a hang detector (spec rule).
        var preflightPhase = exhaustive ? "exhaustive"
            : chunked ? "first-pass-chunked"
            : "first-pass";
        FirstPassResult result;
        using (var analyzingTicker = StartAnalyzingHeartbeat("LILA is reading the logs…"))
        using (var passScope = parentScope?.StartChild(preflightPhase)
            ?? PhaseScope.StartRoot(preflightPhase, _timeProvider, _auditLog))
        {
            _findingsPanel.SetAnalyzing(true, "LILA is reading the logs…");
            // Bumping the detail generation lets older detail updates recognise they are outdated
            // before this detail line is set.
            Interlocked.Increment(ref _analyzingDetailGeneration);
            _findingsPanel.SetAnalyzingDetail(string.Create(
                CultureInfo.InvariantCulture,
                $"Reasoning over {context.Sources.Count:N0} source(s) · "
                + $"{context.Templates.Count:N0} templates · {context.Entities.Count:N0} entities"));

            if (exhaustive)
            {
                // The exhaustive engine is non-null here: either passed in, built for the
                // playbook, or the field value.
                result = await RunExhaustiveSweepAsync(
                        context, settings, allowExhaustiveRunWithoutCeiling, exhaustiveEngineToUse!, ct)
                    .ConfigureAwait(true);
            }
            else if (chunked)
            {
                result = await RunChunkedFirstPassAsync(
                        analyzer, groups, context, settings, objectiveHitGroupCount, ct)
                    .ConfigureAwait(true);
            }
            else
            {
                result = await analyzer.AnalyzeAsync(context, ct).ConfigureAwait(true);
            }
        }

        // A new session may have started while the pass awaited; its result is returned untouched
        // so stale cards, stages and summaries never land on the newer session.
        if (Volatile.Read(ref _sessionGeneration) != generation)
        {
            return result;
        }

        // A pass that ran but fell back to local detection says WHY explicitly
        // (no silent grey Skipped) and releases the running entries to Done.
        if (!string.IsNullOrEmpty(result.SkipReason))
        {
            // Only sources still in Analyzing are released to Done; sources in other stages keep
            // their stage.
            foreach (var src in OpenSources)
            {
                if (src.Stage == LoadStage.Analyzing)
                {
                    src.MarkAiSkipped(result.SkipReason);
                    src.Stage = LoadStage.Done;
                }
            }
        }
        else
        {
            foreach (var src in OpenSources)
            {
                if (src.Stage == LoadStage.Analyzing)
                {
                    src.Stage = LoadStage.Done;
                }
            }
        }

        // Caller-supplied warnings come first, ahead of the pass's own warnings, in the pinned
        // list.
        var pinned = prependWarnings is { Count: > 0 }
            ? prependWarnings.Concat(result.Warnings.Select(w => (AnalysisWarning)w)).ToArray()
            : result.Warnings.Select(w => (AnalysisWarning)w).ToArray();
        // Chunked results reach the panel through the exhaustive surface opened by
        // BeginExhaustive, so they finalize there instead of loading cards in one go.
        if (exhaustive || chunked)
        {
            _findingsPanel.FinalizeExhaustive(pinned, result.SkipReason);
        }
        else
        {
            _findingsPanel.LoadFindings(result.Cards, context.Sources, pinned, result.SkipReason);
        }

        // Snapshot the restore line on GENERATION only — ApplyFindings repaints
        // it too, where Save would clobber FindingsJson with the card-less
        // snapshot. Scan Integrity is the intentional exception: it attests
        // the EVIDENCE, and Save re-picks the parked intent-grounded verdict
        // on top of it (JsonIgnore'd), so generation can never discard it.
        NotifyRecoverySnapshot(generation: true);
        var summaryPath = exhaustive ? "exhaustive"
            : chunked ? "chunked"
            : "first-pass";
        // A summary is requested when the pass was not skipped, or when it was skipped but still
        // produced cards; a skip with no cards only refreshes the digest.
        if (string.IsNullOrEmpty(result.SkipReason) || result.Cards.Count > 0)
        {
            RequestFindingsSummary(FindingsSummaryTrigger.PassCompleted, summaryPath, ct);
        }
        else
        {
            FindingsSummaryForGuards?.RefreshDigest();
        }

        return result;
    }

    /// <summary>
    /// Chunked first pass. Dispatches the already-gathered single pass
    /// per hypothesis-grouped chunk (bounded concurrency), prewarming on the first
    /// chunk so the cache is hot before the rest. Cards are surfaced as each group
    /// completes — after the first completes the panel routes to Findings on its
    /// own (route-on-first-result rule). Single global timeout; one failed chunk
    /// never stalls or kills the others.
    /// </summary>
    private async Task<FirstPassResult> RunChunkedFirstPassAsync(
        IFirstPassAnalyzer analyzer,
        IReadOnlyList<FirstPassChunk> groups,
        SessionContext context,
        AppSettings settings,
        // Hypothesis-first / objective follow-up: leading priority
        // lanes are objective-term hit-bearing groups.
        int objectiveHitGroupCount,
        CancellationToken ct)
    {
        var passStartTimestamp = _timeProvider.GetTimestamp();
        var gen = Volatile.Read(ref _sessionGeneration);
        // Opens the exhaustive-style progress surface that progress updates and FinalizeExhaustive
        // later write to.
        _findingsPanel.BeginExhaustive(string.Create(
            CultureInfo.InvariantCulture,
            $"First pass — analyzing {groups.Count:N0} groups (files grouped by log type)…"));

        var progress = new SyncProgress<ChunkedFirstPassProgress>(p =>
        {
            // Progress from a run whose session was replaced is dropped so it cannot overwrite the
            // newer session's counters.
            if (Volatile.Read(ref _sessionGeneration) != gen)
            {
                return;
            }

            _findingsPanel.UpdateExhaustive(
                subPurpose: null,
                planned: p.TotalGroups,
                processed: p.GroupsCompleted,
                failed: 0,
                cost: 0m,
                priceBasis: "free",
                elapsed: _timeProvider.GetElapsedTime(passStartTimestamp));
        });

        // Surface each group's cards AS it completes (incremental fidelity): the
        // panel routes to Findings on the first batch with cards and left-joins
        // new batches into the evidence-table group. Cards carry Sources (absolute
        // path + SecurityScope), so resolved evidence deep-link regardless of
        // whether they arrive through the chunked relay.
        var firstPassResult = await ChunkedFirstPassRunner.RunAsync(
                analyzer,
                groups,
                settings.LlmLoadParallelism,
                progress,
                onGroupComplete: (planIndex, cards) => OnChunkedFirstPassGroupCompleted(
                    gen, planIndex, cards, objectiveHitGroupCount, passStartTimestamp, context),
                ct: ct)
            .ConfigureAwait(true);

        return firstPassResult;
    }
}
