/*
 * Aggregates the packet-capture and progress side of a session load. Capture sources are
 * aggregated in parallel into flows and per-source insights, and awaiting them turns any ordinary
 * failure into a warning instead of an exception. Progress callbacks from exhaustive sweeps and
 * chunked first passes build invariant-culture banner text and post it, along with finding cards,
 * to the UI thread. Every post carries the session generation and is dropped if _sessionGeneration
 * has changed by the time it runs, so late work from an earlier load cannot touch the current
 * panels.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Garneno.Agent.Analysis;
using Garneno.Analytics;
using Garneno.Core.Analysis;
using Garneno.Core.Insights;
using Garneno.Core.Models;
using Garneno.Core.Parsing;

namespace Garneno.App.ViewModels
{
    public sealed partial class SessionLoadCoordinator : ObservableObject
    {
        /// <summary>
        /// Aggregates flows and capture insights for every packet-capture source
        /// in parallel. NetScaler traces go through the NetScaler-specific
        /// aggregator. Insights come back ordered by source name.
        /// </summary>
        private static async Task<(IReadOnlyList<PcapFlow> Flows, IReadOnlyList<SourceCaptureInsights> InsightsBySource)> AggregatePcapSourcesAsync(
            LogSource[] pcapSources,
            CancellationToken ct)
        {
            // With no sources, empty arrays are returned before any parallel loop is set up.
            if (pcapSources.Length == 0)
                return (Array.Empty<PcapFlow>(), Array.Empty<SourceCaptureInsights>());

            // Workers add to this bag concurrently, and its enumeration order is not the order of
            // pcapSources.
            var pcapResults = new ConcurrentBag<(IReadOnlyList<PcapFlow> Flows, SourceCaptureInsights Insights)>();
            // At least two workers even on a single-core machine, and one per processor otherwise.
            // The token stops scheduling, and cancellation surfaces as OperationCanceledException
            // from ForEachAsync.
            var options = new ParallelOptions
            {
                MaxDegreeOfParallelism = Math.Max(2, Environment.ProcessorCount),
                CancellationToken = ct,
            };
            await Parallel.ForEachAsync(pcapSources, options, async (source, innerCt) =>
            {
                // The format must be exactly "netscaler-trace" under an ordinal, case-sensitive
                // match. Any other value uses the generic aggregator.
                var analysis = string.Equals(source.Format, "netscaler-trace", StringComparison.Ordinal)
                    ? await PcapFlowAggregator.AggregateNetScalerWithInsightsAsync(source.FilePath, innerCt).ConfigureAwait(false)
                    : await PcapFlowAggregator.AggregateWithInsightsAsync(source.FilePath, innerCt).ConfigureAwait(false);
                // Issue detection and observation computing run here inside the worker, so they
                // also happen in parallel, once per source.
                pcapResults.Add((analysis.Flows, new SourceCaptureInsights(
                    source.Id,
                    source.DisplayName,
                    analysis.Insights,
                    CaptureIssueDetectorRegistry.Default.Evaluate(analysis.Insights),
                    ObservationComputerRegistry.Default.Compute(analysis.Insights))));
            }).ConfigureAwait(false);

            // Flows from all sources are concatenated in bag order, so their order is unspecified.
            IReadOnlyList<PcapFlow> flows = [.. pcapResults.SelectMany(r => r.Flows)];
            // Sorting by SourceName with ordinal comparison gives the same insight order whichever
            // source finishes first.
            IReadOnlyList<SourceCaptureInsights> insightsBySource =
                [.. pcapResults.Select(r => r.Insights).OrderBy(i => i.SourceName, StringComparer.Ordinal)];
            return (flows, insightsBySource);
        }

        /// <summary>
        /// Awaits the capture aggregation and turns its insights into analysis
        /// warnings. A failed aggregation degrades to empty flows and insights
        /// plus a single warning explaining what is unavailable.
        /// </summary>
        private async Task<(IReadOnlyList<PcapFlow> Flows, IReadOnlyList<SourceCaptureInsights> InsightsBySource, IReadOnlyList<AnalysisWarning> Warnings)> AwaitPcapAggregationAsync(
            Task<(IReadOnlyList<PcapFlow> Flows, IReadOnlyList<SourceCaptureInsights> InsightsBySource)> pcapTask)
        {
            // The try covers both the await and the warning build, so a throw from either is
            // degraded. The filter lets cancellation, stack overflow and out-of-memory propagate.
            try
            {
                // ConfigureAwait(true) resumes on the captured synchronization context, if there
                // is one.
                var (flows, insightsBySource) = await pcapTask.ConfigureAwait(true);
                IReadOnlyList<AnalysisWarning> warnings = [.. BuildCaptureFindingWarnings(insightsBySource)];
                return (flows, insightsBySource, warnings);
            }
            catch (Exception ex) when (ex is not OperationCanceledException
                                       and not StackOverflowException
                                       and not OutOfMemoryException)
            {
                LogPcapAggregationDegraded(ex);
                IReadOnlyList<AnalysisWarning> warning =
                [
                    string.Create(CultureInfo.InvariantCulture,
                        $"Packet-capture flow aggregation failed — the Network Flows panel and capture insights are unavailable for this session: {ex.Message}"),
                ];
                // The caller gets empty flows and insights plus exactly one warning that embeds
                // the exception message.
                return (Array.Empty<PcapFlow>(), Array.Empty<SourceCaptureInsights>(), warning);
            }
        }

        /// <summary>
        /// Posts the exhaustive-sweep progress banner for the given session
        /// generation.
        /// </summary>
        private void PostExhaustiveProgress(int generation, ExhaustiveAnalysisProgress p)
        {
            // The two formats differ only by the trailing pricing note, which is appended in
            // parentheses when it is non-empty. Example: batch 3 of 12, 1234 findings and cost
            // 0.456 give "Exhaustive sweep — batch 3 of 12 · 1,234 findings · ~$0.46". N0 adds
            // invariant thousands separators, and F2 rounds to two decimals.
            var banner = p.PricingNote.Length != 0
                ? string.Create(CultureInfo.InvariantCulture,
                    $"Exhaustive sweep — batch {p.BatchesCompleted:N0} of {p.TotalBatches:N0} · {p.FindingsAccumulated:N0} findings · ~${p.EstimatedCostUsd:F2} ({p.PricingNote})")
                : string.Create(CultureInfo.InvariantCulture,
                    $"Exhaustive sweep — batch {p.BatchesCompleted:N0} of {p.TotalBatches:N0} · {p.FindingsAccumulated:N0} findings · ~${p.EstimatedCostUsd:F2}");
            PostProgressBanner(generation, banner);
        }

        /// <summary>
        /// Collects one exhaustive-sweep batch and shows it in the findings panel.
        /// </summary>
        private Task OnExhaustiveBatchCompleted(
            int generation,
            List<FindingCard> accumulated,
            IReadOnlyList<FindingCard> batchCards,
            SessionContext context)
        {
            // The caller-owned list is mutated on the callback's thread before the UI post. The
            // panel receives only this batch, not the running total.
            accumulated.AddRange(batchCards);
            PostFindingsBatch(generation, batchCards, context);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Posts the chunked first-pass progress banner for the given session
        /// generation.
        /// </summary>
        private void PostChunkedFirstPassProgress(int generation, ChunkedFirstPassProgress p)
        {
            var label = p.LastCompletedGroupLabel;
            string banner;
            // While groups remain, a non-empty label gives "Group 2 of 5 — auth · 7 finding(s) so
            // far", and a null or empty label gives generic text. Once GroupsCompleted reaches
            // TotalGroups, a summary banner is shown instead.
            if (p.GroupsCompleted < p.TotalGroups)
            {
                banner = label is { Length: > 0 }
                    ? string.Create(CultureInfo.InvariantCulture,
                        $"Group {p.GroupsCompleted:N0} of {p.TotalGroups:N0} — {label} · {p.FindingsAccumulated:N0} finding(s) so far")
                    : string.Create(CultureInfo.InvariantCulture,
                        $"First pass — {p.GroupsCompleted:N0} of {p.TotalGroups:N0} groups analyzed · {p.FindingsAccumulated:N0} finding(s) so far");
            }
            else
            {
                banner = string.Create(CultureInfo.InvariantCulture,
                    $"First pass — {p.FindingsAccumulated:N0} finding(s) across {p.TotalGroups:N0} groups");
            }
            PostProgressBanner(generation, banner);
        }

        /// <summary>
        /// Shows one completed first-pass group. The first completed group that
        /// belongs to the objective-hit groups stamps the elapsed time since the
        /// pass started.
        /// </summary>
        private Task OnChunkedFirstPassGroupCompleted(
            int generation,
            int planIndex,
            IReadOnlyList<FindingCard> groupCards,
            int objectiveHitGroupCount,
            long passStartTimestamp,
            SessionContext context)
        {
            // Plan indices below objectiveHitGroupCount are the objective-hit groups; for example,
            // with a count of 3, indices 0–2 qualify. The HasValue check keeps only the first
            // qualifying completion.
            if (objectiveHitGroupCount > 0 && planIndex < objectiveHitGroupCount &&
                !ObjectiveFirstHitCompleteMs.HasValue)
            {
                // The elapsed time is measured by the injected TimeProvider from the pass-start
                // timestamp and stored in milliseconds.
                ObjectiveFirstHitCompleteMs = _timeProvider.GetElapsedTime(passStartTimestamp).TotalMilliseconds;
            }
            PostFindingsBatch(generation, groupCards, context);
            return Task.CompletedTask;
        }

        private void PostProgressBanner(int generation, string banner)
        {
            Dispatcher.UIThread.Post(() =>
            {
                // The generation is compared when the posted action runs, not when it was queued.
                // Volatile.Read sees increments made on other threads.
                if (Volatile.Read(ref _sessionGeneration) != generation) return;
                _findingsPanel.UpdateExhaustiveProgress(banner);
            });
        }

        private void PostFindingsBatch(int generation, IReadOnlyList<FindingCard> cards, SessionContext context)
        {
            Dispatcher.UIThread.Post(() =>
            {
                if (Volatile.Read(ref _sessionGeneration) != generation) return;
                _findingsPanel.AppendFindings(cards, context.Sources);
                // After the cards are appended, the recovery snapshot is notified and the guard
                // digest is refreshed. The digest refresh is skipped when FindingsSummaryForGuards
                // is null.
                NotifyRecoverySnapshot(false);
                FindingsSummaryForGuards?.RefreshDigest();
            });
        }

        /// <summary>
        /// Computes the template rows (with z-scores) and the log explorer rows
        /// for the session's lines.
        /// </summary>
        private (TemplatePanelViewModel.ComputedTemplates Templates, LogLineRow[] ExplorerRows) ComputeTemplateAndExplorerRows(
            SessionContext context,
            LogExplorerPanelViewModel.ExplorerRowComputeInputs explorerInputs)
        {
            // Z-scores are computed once and feed only the template rows. Both row sets read the
            // same session lines.
            var zScores = AnomalyDetector.ComputeZScores(_sessionManager.Lines, context.Templates);
            return (
                TemplatePanelViewModel.ComputeRows(context.Templates, context.Sources, _sessionManager.Lines, zScores),
                LogExplorerPanelViewModel.ComputeRows(explorerInputs, _sessionManager.Lines, context.Sources));
        }
    }
}
