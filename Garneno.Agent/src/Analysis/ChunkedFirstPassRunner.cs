/*
 * Runs the first-pass analyzer on every chunk group with bounded concurrency and merges the
 * results one group at a time. Each worker analyzes outside the lock, then takes a one-slot
 * semaphore to ingest cards, add token counts, collect distinct warnings and skip reasons, call
 * the completion callback and report progress. Because of that gate the callback and progress
 * reports are serialized and arrive in completion order, not index order. If the caller's token is
 * cancelled, scheduling stops and whatever finished groups already folded is still returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Garneno.Core.Analysis;
using Garneno.Core.Models;

namespace Garneno.Agent.Analysis;

/// <summary>
/// Runs an <see cref="IFirstPassAnalyzer"/> over a set of pre-built chunked groups concurrently, folding each
/// group's result into a shared accumulator under a single gate as the groups complete.
/// </summary>
public static class ChunkedFirstPassRunner
{
    /// <summary>
    /// Caller-requested parallelism is clamped into 1..8, so 0 becomes 1 and 20 becomes 8.
    /// </summary>
    private const int MaxAllowedParallelism = 8;

    public static async Task<FirstPassResult> RunAsync(
        IFirstPassAnalyzer analyzer,
        IReadOnlyList<FirstPassChunk> groups,
        int maxParallelism,
        IProgress<ChunkedFirstPassProgress> progress,
        Func<int, IReadOnlyList<FindingCard>, Task> onGroupComplete,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(analyzer);
        ArgumentNullException.ThrowIfNull(groups);
        ArgumentNullException.ThrowIfNull(progress);
        ArgumentNullException.ThrowIfNull(onGroupComplete);
        var effectiveMax = Math.Clamp(maxParallelism, 1, MaxAllowedParallelism);
        var accumulator = new FindingAccumulator();
        var warnings = new List<string>();
        var seenWarnings = new HashSet<string>(StringComparer.Ordinal);
        var skipReasons = new List<string>();
        // Totals are summed as long so many groups cannot overflow, then capped at int.MaxValue
        // when the result is built.
        long inputTokens = 0, outputTokens = 0;
        int completed = 0;
        var totalGroups = groups.Count;
        using var foldGate = new SemaphoreSlim(1, 1);

        var parallelOptions = new ParallelOptions { MaxDegreeOfParallelism = effectiveMax, CancellationToken = ct };
        try
        {
            await Parallel.ForEachAsync(Enumerable.Range(0, groups.Count), parallelOptions, async (index, innerCt) =>
            {
                var group = groups[index];
                var result = await analyzer.AnalyzeAsync(group.Context, innerCt).ConfigureAwait(false);

                // Waits with CancellationToken.None so a completed analysis is still folded after
                // cancellation starts; the gate keeps the unsynchronized list, set and counter
                // updates from racing.
                await foldGate.WaitAsync(CancellationToken.None).ConfigureAwait(false);
                try
                {
                    var (_, newlyAppended) = accumulator.Ingest(result.Cards);
                    var currentCompleted = ++completed;
                    inputTokens += result.InputTokens;
                    outputTokens += result.OutputTokens;
                    foreach (var w in result.Warnings)
                    {
                        // HashSet.Add returns false for a repeated warning, so each distinct text
                        // is kept once, in first-seen order.
                        if (seenWarnings.Add(w))
                            warnings.Add(w);
                    }
                    var skip = result.SkipReason;
                    if (!string.IsNullOrEmpty(skip))
                        skipReasons.Add(skip);
                    await onGroupComplete(index, newlyAppended).ConfigureAwait(false);
                    progress.Report(new ChunkedFirstPassProgress(currentCompleted, totalGroups, accumulator.Count, group.Label));
                }
                finally
                {
                    foldGate.Release();
                }
            }).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // fall through to fold whatever completed groups already produced
        }

        // A skip reason is surfaced only when no cards were gathered and every completed group
        // gave one: 3 completed with 3 reasons yields the first in completion order, 2 of 3 yields
        // null.
        var skipReason = accumulator.Count == 0 && completed > 0 && skipReasons.Count == completed ? skipReasons[0] : null;
        return new FirstPassResult(
            accumulator.AllCards,
            warnings,
            (int)Math.Min(inputTokens, int.MaxValue),
            (int)Math.Min(outputTokens, int.MaxValue),
            skipReason,
            null);
    }
}
