/*
 * Picks the first-pass analyzer for a freshly loaded session and runs an on-demand exhaustive
 * analysis. SelectAnalyzerAsync detects log types, optionally warms synthesized playbooks, then
 * routes: a guided workflow's specialized prompt wins, disabled type-aware analysis keeps the
 * default analyzer, and otherwise playbook routing may build an analyzer around a dominant
 * addendum. The routed prompt and guidance are kept in _activePlaybookPrompt and
 * _activePlaybookGuidance, which RunExhaustiveAnalysisAsync later reuses with a user-picked model.
 * The exhaustive run confirms pricing, refuses to start during a load, and drops its results if
 * the session generation changed meanwhile.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using Garneno.Agent.Analysis;
using Garneno.Agent.Tools;
using Garneno.App.Services;
using Garneno.Core.Analysis;
using Garneno.Core.Diagnostics;
using Garneno.Core.Models;
using Garneno.Export;
using Garneno.Llm;
using Garneno.Llm.Knobs;
using Garneno.Llm.Pricing;
using Garneno.Storage.Settings;
using Microsoft.Extensions.Logging;

namespace Garneno.App.ViewModels;

public sealed partial class SessionLoadCoordinator
{
    /// <summary>
    /// Requires held.Context and held.Settings to be non-null, since both are dereferenced with the
    /// null-forgiving operator. The display name stays null unless routing produced a dominant
    /// addendum.
    /// </summary>
    private async Task<(IFirstPassAnalyzer AnalyzerToUse, string? RuntimeActivePlaybookDisplayName)> SelectAnalyzerAsync(
        HeldPreflight held,
        PhaseScope scope,
        CancellationToken ct,
        Stopwatch sw)
    {
        var sessionContext = held.Context;
        var settings = held.Settings;
        var activeWorkflow = held.ActiveWorkflow;

        if (!_aiStatus.IsAiOff)
        {
            MarkLlmSpend(); // sticky: first LLM dispatch for this session
        }

        // Both the heartbeat and the child scope are disposed when this block ends, so the
        // "type-detection" scope covers detection only.
        using (StartAnalyzingHeartbeat("Identifying log types…"))
        using (var detectionScope = scope.StartChild("type-detection"))
        {
            _findingsPanel.SetAnalyzing(true, "Identifying log types…");
            var detectionSummary = new DetectionStageSummary();
            await DetectLogTypesAsync(sessionContext!.Sources, settings!, detectionSummary, _aiStatus.IsAiOff, ct)
                .ConfigureAwait(true);
            detectionScope.SetDetail("sources", sessionContext.Sources.Count.ToString(CultureInfo.InvariantCulture));
            detectionScope.SetDetail("llmCalls", detectionSummary.LlmCalls.ToString(CultureInfo.InvariantCulture));
            detectionScope.SetDetail("deterministic", detectionSummary.DeterministicCalls.ToString(CultureInfo.InvariantCulture));
            detectionScope.SetDetail("detectorCalls", detectionSummary.DetectorCalls.ToString(CultureInfo.InvariantCulture));
            // Shape-level counters are recorded only when the dedupe step ran; otherwise those
            // keys are simply absent from the scope details.
            if (detectionSummary.DedupeRan)
            {
                detectionScope.SetDetail("uniqueShapes", detectionSummary.UniqueShapes.ToString(CultureInfo.InvariantCulture));
                detectionScope.SetDetail("cacheHits", detectionSummary.CacheHits.ToString(CultureInfo.InvariantCulture));
                detectionScope.SetDetail("persistentHits", detectionSummary.PersistentHits.ToString(CultureInfo.InvariantCulture));
                detectionScope.SetDetail("retriedShapes", detectionSummary.RetriedShapes.ToString(CultureInfo.InvariantCulture));
                detectionScope.SetDetail("failedShapes", detectionSummary.FailedShapes.ToString(CultureInfo.InvariantCulture));
            }
            // The stopwatch belongs to the caller, so this logs the time elapsed since the caller
            // started it, not just the duration of detection.
            LogDetectLogTypes(sw.ElapsedMilliseconds);
        }

        IReadOnlyList<AnalysisPlaybook> scopedPlaybooks;
        // Synthesis needs both flags. With type-aware analysis on but synthesis off, routing below
        // still runs, but over an empty playbook list.
        if (settings!.TypeAwareAnalysisEnabled && settings.PlaybookSynthesisEnabled)
        {
            scopedPlaybooks = await WarmSynthesizedPlaybooksAsync(
                sessionContext!,
                settings.PlaybookConfidenceThreshold,
                settings.LlmLoadParallelism,
                ct,
                scope: scope,
                runContext: BuildSynthesisRunContext(settings, "load-warm")).ConfigureAwait(true);
        }
        else
        {
            scopedPlaybooks = System.Array.Empty<AnalysisPlaybook>();
        }

        // Cleared before routing so that a previous session's playbook cannot leak into this load
        // or into a later exhaustive run.
        _activePlaybookPrompt = null;
        _activePlaybookGuidance = null;
        ActiveProvenance = null;

        string? runtimeDisplayName = null;
        var analyzerToUse = _firstPassAnalyzer;

        // A workflow's specialized prompt takes precedence over the type-aware setting, and every
        // source is audited as a WorkflowOverride.
        if (activeWorkflow?.SpecializedFirstPassPromptResourceName is { } specializedPromptResourceName)
        {
            await EmitRoutingAuditAsync(BuildUniformRoutingRecords(
                AdaptSourcesForRouting(),
                PlaybookRoutingOutcome.WorkflowOverride,
                string.Create(CultureInfo.InvariantCulture, $"guided workflow override: {activeWorkflow.Id}"),
                RoutingAuditTrigger)).ConfigureAwait(true);
            analyzerToUse = FirstPassAnalyzer.ForWorkflow(
                _llmProvider,
                specializedPromptResourceName,
                maxOutputTokens: 4096,
                auditLog: _auditLog,
                logger: _logger);
        }
        else if (!settings.TypeAwareAnalysisEnabled)
        {
            // Only the audit is emitted here; analyzerToUse stays the default _firstPassAnalyzer.
            await EmitRoutingAuditAsync(BuildUniformRoutingRecords(
                AdaptSourcesForRouting(),
                PlaybookRoutingOutcome.FallbackGeneric,
                "type-aware analysis disabled",
                RoutingAuditTrigger)).ConfigureAwait(true);
        }
        else
        {
            var promptPairsForRouting = AdaptSourcesForRouting();
            var routingResult = ResolvePlaybookRouting(
                settings.PlaybookConfidenceThreshold,
                settings.CrossSourceCorrelationGuidanceEnabled,
                scopedPlaybooks,
                promptPairsForRouting);
            // A count mismatch is only logged; the audit is still emitted with whatever records
            // BuildRoutingRecords produces.
            if (routingResult.PerSource.Count != promptPairsForRouting.Length)
            {
                LogRoutingAuditMisaligned(promptPairsForRouting.Length, routingResult.PerSource.Count);
            }
            await EmitRoutingAuditAsync(BuildRoutingRecords(
                promptPairsForRouting,
                routingResult,
                settings.PlaybookConfidenceThreshold,
                RoutingAuditTrigger)).ConfigureAwait(true);

            // Without a dominant addendum, the default analyzer is kept and the active prompt,
            // guidance and provenance stay null.
            if (routingResult.DominantAddendum is not null)
            {
                var prompt = FirstPassAnalyzer.ComposeSystemPrompt(
                    FirstPassAnalyzer.LoadBasePrompt(),
                    routingResult.DominantAddendum);
                analyzerToUse = new FirstPassAnalyzer(
                    _llmProvider,
                    prompt,
                    4096,
                    _auditLog,
                    modelKnobsResolver: null,
                    guidanceAddendum: routingResult.Guidance,
                    logger: _logger,
                    purpose: LlmPurpose.FirstPass);
                _activePlaybookPrompt = prompt;
                _activePlaybookGuidance = routingResult.Guidance;
                runtimeDisplayName = routingResult.DominantDisplayName;
                ActiveProvenance = BuildProvenance(routingResult, routingResult.Guidance);
            }
        }

        // Reached on all three routing paths, whether or not a playbook was applied.
        HasCompletedEnrichment = true;
        return (analyzerToUse, runtimeDisplayName);
    }

    public async Task RunExhaustiveAnalysisAsync()
    {
        var context = _sessionManager.BuildContext();
        // With no session loaded there is nothing to analyze, so the method returns without any UI
        // change.
        if (context is null)
        {
            return;
        }

        string objective;
        (context, objective) = StampObjective(context);

        var settings = await _settingsStore.LoadAsync(CancellationToken.None).ConfigureAwait(true);
        var exhaustiveSettings = ExhaustiveAnalysisSettingsFactory.FromAppSettings(settings);

        var selectedModel = await _exhaustiveRunConfirmer.PickModelAsync(context, exhaustiveSettings, CancellationToken.None)
            .ConfigureAwait(true);
        // A null or empty model means the picker was dismissed, so the preflight text is refreshed
        // and nothing runs.
        if (string.IsNullOrEmpty(selectedModel))
        {
            RefreshPreflightCopy();
            return;
        }

        var runWithoutCeiling = false;
        // The gate asks for confirmation only when the model has no price and the resolver offers
        // no conservative ceiling rates. For example, with UnpricedPricingResolver and a
        // ceiling-less resolver, the user must accept an uncapped run.
        var resolverForGate = PricingResolverForTests ?? UnpricedPricingResolver.Instance;
        var wireIdForGate = ModelIdConventions.ToWireId(selectedModel);
        if (resolverForGate.Resolve(wireIdForGate) is null
            && resolverForGate.ConservativeCeilingRates is null)
        {
            if (!await _exhaustiveRunConfirmer.ConfirmRunWithoutCeilingAsync(selectedModel, CancellationToken.None)
                    .ConfigureAwait(true))
            {
                LogExhaustiveNoCeilingDeclined(wireIdForGate);
                RefreshPreflightCopy();
                return;
            }

            runWithoutCeiling = true;
        }

        // Checked after the dialogs because a load may have started while the user was answering
        // them.
        if (IsLoading || _loadPipelineEntered)
        {
            RefreshPreflightCopy();
            return;
        }

        ClearAnalyzeGate();
        // Linked only to CancellationToken.None, so cancellation comes solely through
        // _activeLoadCts, which other code can cancel.
        var cts = CancellationTokenSource.CreateLinkedTokenSource(CancellationToken.None);
        try
        {
            _activeLoadCts = cts;
            var ct = cts.Token;
            // Reuses the prompt and guidance chosen in SelectAnalyzerAsync; FixedModelLlmProvider
            // pins every batch to the selected model.
            var batchAnalyzer = new FirstPassAnalyzer(
                new FixedModelLlmProvider(_llmProvider, selectedModel),
                _activePlaybookPrompt,
                exhaustiveSettings.MaxOutputTokensPerBatch,
                _auditLog,
                modelKnobsResolver: null,
                guidanceAddendum: _activePlaybookGuidance,
                logger: _logger,
                purpose: LlmPurpose.Exhaustive);
            var engine = new ExhaustiveAnalyzer(batchAnalyzer, resolverForGate, selectedModel, _auditLog, null);
            // The generation is captured before the run starts; if it differs afterwards, the
            // session was replaced and the result is discarded.
            var generation = Volatile.Read(ref _sessionGeneration);
            // The objective record is committed before IsLoading is set, so failures below can
            // mark it as cancelled or failed.
            CommitObjectiveRunRecord(context, objective);
            IsLoading = true;

            try
            {
                try
                {
                    var result = await RunFirstPassAsync(
                            batchAnalyzer,
                            context,
                            engine,
                            settings,
                            ct,
                            null,
                            runWithoutCeiling)
                        .ConfigureAwait(true);
                    if (Volatile.Read(ref _sessionGeneration) != generation)
                    {
                        return;
                    }

                    // The guidance's display name is shown, or null when no playbook was routed
                    // for this session.
                    _findingsPanel.SetActivePlaybook(_activePlaybookGuidance?.DisplayName, null);
                    RecordObjectiveRunOutcome(result);
                    var chat = new AgentContextAdapter(context, _sessionManager.Lines, _configChat);
                    _chatPanel.SetContext(
                        context,
                        chat,
                        [.. _findingsPanel.Findings.Select(vm => vm.Card)],
                        settings.LlmModel);
                }
                catch (OperationCanceledException)
                {
                    // Cancellation records the cancelled reason; unlike the failure path, it shows
                    // no warning.
                    RecordObjectiveRunFailure(ObjectiveRunCancelledReason, generation);
                    ClearAnalyzing();
                }
                catch (Exception ex) when (ex is not StackOverflowException and not OutOfMemoryException)
                {
                    RecordObjectiveRunFailure(ObjectiveRunFailedReason, generation);
                    LogPostLoadPipelineError(ex);
                    ClearAnalyzing();
                    // Replaces the findings with an empty set that carries one warning holding the
                    // exception message.
                    _findingsPanel.LoadFindings(
                        System.Array.Empty<FindingCard>(),
                        System.Array.Empty<LogSource>(),
                        [(AnalysisWarning)("Analysis error: " + ex.Message)],
                        null);
                }
            }
            finally
            {
                IsLoading = false;
                // The field is cleared only if it still holds this run's source, so a newer run's
                // source is left in place.
                if (ReferenceEquals(_activeLoadCts, cts))
                {
                    _activeLoadCts = null;
                }
            }
        }
        finally
        {
            // Disposed last, after the field no longer points at it.
            cts.Dispose();
        }
    }
}
