/*
 * Runs the tail of a session load and the playbook-routing bookkeeping around it. The optional
 * capture-file aggregate is awaited and folded into the held preflight. The analysis dispatch is
 * then audited and the objective run committed, in that order, before the first pass runs.
 * Afterwards the findings, chat and capture panels are populated only if `_sessionGeneration`
 * still matches the load. Static helpers turn per-source routing results into provenance and audit
 * records that line up with the sources by index. Synthesis progress is posted to the UI thread
 * and dropped if `_analyzingDetailGeneration` has moved on.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Garneno.Agent.Analysis;
using Garneno.Agent.Tools;
using Garneno.Core.Analysis;
using Garneno.Core.Audit;
using Garneno.Core.Diagnostics;
using Garneno.Core.Insights;
using Garneno.Core.Models;
using Garneno.Core.Parsing;
using Garneno.Core.Sessions;
using Garneno.Storage.Settings;

namespace Garneno.App.ViewModels;

public sealed partial class SessionLoadCoordinator : ObservableObject
{
    /// <summary>
    /// Shared analysis-and-publish tail of the post-load pipeline: enrichment,
    /// optional capture-file aggregation, the objective-run audit, the first-pass
    /// analysis and chat/capture panel population. Analyzer failures and
    /// cancellation are caught here and recorded against the committed objective
    /// run. <paramref name="pendingPcap"/> is awaited inside the guarded block.
    /// </summary>
    private async Task<bool> RunEnrichmentAndAnalysisAsync(
        HeldPreflight held,
        PhaseScope scope,
        Stopwatch sw,
        bool immediate,
        Task<(IReadOnlyList<PcapFlow> Flows, IReadOnlyList<SourceCaptureInsights> Insights)>? pendingPcap,
        CancellationToken ct)
    {
        // The card count is snapshotted so the cancellation paths can report whether this run
        // added no finding cards: with 3 cards before and still 3 after, they return true.
        var cardsBefore = _findingsPanel.AllFindingCards.Count;
        // Failure and cancellation are recorded only when this is set, so a throw during analyzer
        // selection or capture aggregation leaves no objective-run record behind.
        var objectiveCommitted = false;
        try
        {
            var (analyzer, activePlaybookDisplayName) = await SelectAnalyzerAsync(held, scope, ct, sw).ConfigureAwait(true);

            if (pendingPcap is not null)
            {
                // The aggregate also yields capture warnings, which are shown at once and carried
                // on the rebuilt preflight.
                var (flows, insights, captureWarningsFromAggregate) =
                    await AwaitPcapAggregationAsync(pendingPcap).ConfigureAwait(true);
                if (captureWarningsFromAggregate.Count > 0)
                {
                    _findingsPanel.AddWarnings(captureWarningsFromAggregate);
                }

                // Insights are put on the analysis context only when there are any, so an empty
                // aggregate leaves the context's existing capture insights unchanged.
                var ctxWithInsights = held.Context;
                if (insights.Count > 0)
                {
                    ctxWithInsights = ctxWithInsights with { CaptureInsights = insights };
                }

                // `held` is rebuilt here because everything below, including the capture panels,
                // reads flows and insights from it rather than from the locals.
                held = held with
                {
                    Context = ctxWithInsights,
                    CaptureWarnings = captureWarningsFromAggregate,
                    PcapFlows = flows,
                    CaptureInsights = insights
                };
            }

            var context = held.Context;
            var settings = held.Settings;
            // Audit the analysis dispatch right before the run, once enrichment and the
            // capture-file aggregation above have been awaited. Workflow sessions and
            // sessions with AI switched off do not write this record.
            if (held.ActiveWorkflow is null && !_aiStatus.IsAiOff)
            {
                EmitAnalysisDispatchedAudit(context.UserObjective, immediate);
            }

            // Objective provenance is committed only after the pre-run work is
            // complete and the analysis dispatch has been audited.
            CommitObjectiveRunRecord(context, held.SampledObjective);
            objectiveCommitted = true;

            var r = await RunFirstPassAsync(
                analyzer,
                context,
                exhaustiveEngine: null,
                settings,
                ct,
                scope,
                prependWarnings: held.PipelineWarnings).ConfigureAwait(true);
            if (System.Threading.Volatile.Read(ref _sessionGeneration) != held.Generation)
            {
                // A newer load's managed state has been staged while awaiting this analysis.
                // Fail closed before any shared panel/audit projection can paint the prior
                // session's completion or cancellation onto the new workspace.
                return false;
            }
            // This runs only after the generation check, so a stale load cannot set the playbook
            // banner on a newer workspace.
            _findingsPanel.SetActivePlaybook(activePlaybookDisplayName, ActiveProvenance);
            // The objective outcome is committed before any panel population or
            // completion logging.
            RecordObjectiveRunOutcome(r);

            LogFirstPass(sw.ElapsedMilliseconds, r.Cards.Count, r.InputTokens, r.OutputTokens);
            // The chat panel receives the first-pass cards, plus an adapter over the context, the
            // session manager's lines and the config chat.
            var agentContext = new AgentContextAdapter(context, _sessionManager.Lines, _configChat);
            _chatPanel.SetContext(context, agentContext, r.Cards, settings.LlmModel);

            _pcapFlowsPanel.LoadFlows(held.PcapFlows);
            _pcapFlowsPanel.LoadObservations(held.CaptureInsights);
            LogPcap(sw.ElapsedMilliseconds, held.PcapSourceCount, held.PcapFlows.Count);
            // Cancellation noticed only after the panels are filled still logs a stopped
            // completion. It returns the same card-count comparison as the cancellation catch.
            if (ct.IsCancellationRequested)
            {
                LogCompleteStopped(sw.ElapsedMilliseconds, context.Sources.Count, r.Cards.Count,
                    r.InputTokens + r.OutputTokens);
                return _findingsPanel.AllFindingCards.Count == cardsBefore;
            }

            LogComplete(sw.ElapsedMilliseconds, context.Sources.Count, r.Cards.Count,
                r.InputTokens + r.OutputTokens);
            return false;
        }
        catch (OperationCanceledException)
        {
            // A cancellation raised before the commit records nothing; after it, the committed run
            // is closed with the cancelled reason for this generation.
            if (objectiveCommitted)
                RecordObjectiveRunFailure(ObjectiveRunCancelledReason, held.Generation);
            ClearAnalyzing();
            return _findingsPanel.AllFindingCards.Count == cardsBefore;
        }
        catch (Exception ex) when (ex is not StackOverflowException and not OutOfMemoryException)
        {
            // Analyzer throw: the run is committed but its terminal outcome is
            // unknown, so a reserved diagnostic reason is recorded for it.
            if (objectiveCommitted)
                RecordObjectiveRunFailure(ObjectiveRunFailedReason, held.Generation);
            LogPostLoadPipelineError(ex);
            ClearAnalyzing();
            // The findings panel is replaced by an empty card set carrying a single warning built
            // from the exception message.
            _findingsPanel.LoadFindings(Array.Empty<FindingCard>(), Array.Empty<LogSource>(),
                new[] { (AnalysisWarning)("Analysis error: " + ex.Message) }, null);
            return false;
        }
    }

    /// <summary>
    /// Builds the analysis provenance from the per-source routing, listing each
    /// distinct contributing playbook once with the dominant playbook first.
    /// </summary>
    internal static AnalysisProvenance? BuildProvenance(PlaybookRoutingResult routing, AnalysisGuidance? guidance)
    {
        // A null routing throws even when guidance is null; null guidance then yields no
        // provenance.
        ArgumentNullException.ThrowIfNull(routing);
        if (guidance is null)
        {
            return null;
        }

        var playbookKey = guidance.PlaybookKey;
        var contributing = new List<string>();
        // Playbooks are deduplicated by ordinal key, but the list keeps display names, so two keys
        // sharing a display name both appear.
        var seenKeys = new HashSet<string>(StringComparer.Ordinal);
        foreach (var resolution in routing.PerSource)
        {
            var playbook = resolution.Playbook;
            if (playbook is not null && seenKeys.Add(playbook.Key))
            {
                contributing.Add(playbook.DisplayName);
            }
        }

        var dominantDisplay = guidance.DisplayName;
        // Take [A, B, C] with C dominant: index 2 gives [C, A, B]. An index of 0 or -1 leaves the
        // list alone, so a dominant name not found among the sources is never inserted.
        var dominantIndex = contributing.FindIndex(d => string.Equals(d, dominantDisplay, StringComparison.Ordinal));
        if (dominantIndex > 0)
        {
            contributing.RemoveAt(dominantIndex);
            contributing.Insert(0, dominantDisplay);
        }

        // The routing's dominant display name wins, and the guidance display name is used only
        // when it is null.
        return new AnalysisProvenance(
            playbookKey,
            routing.DominantDisplayName ?? dominantDisplay,
            routing.DominantResolvedBy,
            contributing,
            guidance.CorrelationPlan,
            routing.DominantVersion);
    }

    private PlaybookRoutingResult ResolvePlaybookRouting(
        double threshold,
        bool composeCorrelationPlan,
        IReadOnlyList<AnalysisPlaybook> synthesized,
        IReadOnlyList<(string Name, string? Subtype, double Confidence, long LineCount)> sources)
    {
        // The embedded static registry is always the first layer, and a synthesized layer is added
        // only when synthesized playbooks exist. The static registry is also handed to the
        // resolver-backed wrapper alongside the layered resolver.
        List<IPlaybookLayer> layers = [new EmbeddedStaticPlaybookLayer(_playbookRegistry)];
        if (synthesized.Count > 0)
        {
            layers.Add(new SynthesizedPlaybookLayer(synthesized));
        }

        return PlaybookRouting.Resolve(
            new ResolverBackedPlaybookRegistry(new LayeredPlaybookResolver(layers), _playbookRegistry),
            sources,
            threshold,
            composeCorrelationPlan);
    }

    private (string Name, string? Subtype, double Confidence, long LineCount)[] AdaptSourcesForRouting()
    {
        // Sources are projected in `OpenSources` order, and `BuildRoutingRecords` pairs them with
        // routing rows by that index.
        return OpenSources
            .Select(s => (s.DisplayName, s.DetectedSubtype, s.DetectionConfidence, s.LineCount))
            .ToArray();
    }

    internal static IReadOnlyList<PlaybookRoutingRecord> BuildRoutingRecords(
        IReadOnlyList<(string Name, string? Subtype, double Confidence, long LineCount)> sources,
        PlaybookRoutingResult routing,
        double threshold,
        string trigger)
    {
        ArgumentNullException.ThrowIfNull(sources);
        ArgumentNullException.ThrowIfNull(routing);
        ArgumentNullException.ThrowIfNull(trigger);

        // Exactly one record is produced per source. Routing rows beyond the source count are
        // ignored.
        var records = new List<PlaybookRoutingRecord>(sources.Count);
        for (var i = 0; i < sources.Count; i++)
        {
            var (name, subtype, confidence, _) = sources[i];
            // When routing returned fewer rows than there are sources, each trailing source is
            // recorded as unmatched with a fixed misalignment reason and no playbook.
            if (i >= routing.PerSource.Count)
            {
                records.Add(new PlaybookRoutingRecord(trigger, name, subtype, confidence,
                    PlaybookRoutingOutcome.Unmatched, "routing row missing (per-source misalignment)", null, null));
                continue;
            }

            var resolution = routing.PerSource[i];
            var playbook = resolution.Playbook;
            if (playbook is not null)
            {
                var resolvedBy = resolution.ResolvedBy;
                // A match resolved by the synthesized layer is tagged Synthesized; a match from
                // any other layer is tagged Matched.
                var outcome = resolvedBy == PlaybookLayerKind.Synthesized
                    ? PlaybookRoutingOutcome.Synthesized
                    : PlaybookRoutingOutcome.Matched;
                records.Add(new PlaybookRoutingRecord(trigger, name, subtype, confidence,
                    outcome, resolution.Reason, playbook.Key, resolvedBy));
            }
            else
            {
                // The checks run in order: a missing subtype wins, then low confidence. For
                // example, subtype present with confidence 0.4 against threshold 0.6 gives
                // BelowThreshold. A null subtype at 0.9 still gives NoSubtype.
                PlaybookRoutingOutcome outcome;
                if (subtype is null)
                {
                    outcome = PlaybookRoutingOutcome.NoSubtype;
                }
                else if (confidence < threshold)
                {
                    outcome = PlaybookRoutingOutcome.BelowThreshold;
                }
                else
                {
                    outcome = PlaybookRoutingOutcome.Unmatched;
                }

                records.Add(new PlaybookRoutingRecord(trigger, name, subtype, confidence,
                    outcome, resolution.Reason, null, null));
            }
        }

        return records;
    }

    /// <summary>
    /// Every source gets the same outcome and reason with no playbook key or layer; an empty source
    /// list yields an empty list.
    /// </summary>
    internal static IReadOnlyList<PlaybookRoutingRecord> BuildUniformRoutingRecords(
        IReadOnlyList<(string Name, string? Subtype, double Confidence, long LineCount)> sources,
        PlaybookRoutingOutcome outcome,
        string reason,
        string trigger)
    {
        ArgumentNullException.ThrowIfNull(sources);
        ArgumentNullException.ThrowIfNull(reason);
        ArgumentNullException.ThrowIfNull(trigger);

        var records = new List<PlaybookRoutingRecord>(sources.Count);
        foreach (var (name, subtype, confidence, _) in sources)
        {
            records.Add(new PlaybookRoutingRecord(trigger, name, subtype, confidence,
                outcome, reason, null, null));
        }

        return records;
    }

    private async Task EmitRoutingAuditAsync(IReadOnlyList<PlaybookRoutingRecord> records)
    {
        foreach (var record in records)
        {
            // Records are appended one at a time, in order, each with its own timestamp.
            // `CancellationToken.None` means cancelling the load cannot stop an audit write
            // partway through.
            await _auditLog.AppendAsync(
                AuditPayloadCodec.EncodeRouting(record, _timeProvider.GetUtcNow()),
                CancellationToken.None).ConfigureAwait(true);
        }
    }

    private void BumpSynthesisProgress(int done, int total)
    {
        // The generation is read before posting, so the Background-priority callback can tell
        // whether a newer analysis began in the meantime and drop this stale detail.
        var generation = System.Threading.Volatile.Read(ref _analyzingDetailGeneration);
        // The detail text is formatted on the calling thread; only the panel update is marshalled
        // to the UI thread.
        var detail = FormatSynthesisDetail(done, total);
        Dispatcher.UIThread.Post(() =>
        {
            if (System.Threading.Volatile.Read(ref _analyzingDetailGeneration) == generation)
            {
                _findingsPanel.SetAnalyzingDetail(detail);
            }
        }, DispatcherPriority.Background);
    }
}
