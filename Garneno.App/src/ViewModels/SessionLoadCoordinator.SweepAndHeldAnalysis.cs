/*
 * Runs the exhaustive sweep and turns its outcome into a FirstPassResult, resumes an analysis held
 * back at preflight, saves pasted text to a temp file, and renders a Windows dump analysis as log
 * lines. Sweep progress and batch callbacks are tagged with the session generation captured at
 * start, and completed batches are appended to one shared list. The held analysis reads
 * _heldPreflight, checks it against _sessionGeneration, and runs under IsLoading and
 * _activeLoadCts. If that run stops, it re-arms preflight so the user can start again.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.CompilerServices;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Garneno.Agent.Analysis;
using Garneno.Core.Analysis;
using Garneno.Core.Diagnostics;
using Garneno.Core.Investigation;
using Garneno.Core.Models;
using Garneno.Storage.Settings;
using Garneno.WindowsDump;

namespace Garneno.App.ViewModels;

public sealed partial class SessionLoadCoordinator : ObservableObject
{
    /// <summary>
    /// Maps three outcomes into a FirstPassResult: a refusal for an unpriceable ceiling (no
    /// findings, zero tokens), a stop with "batch-failed" (no findings or partial findings), or
    /// normal completion with every accumulated finding. Token totals come from the last progress
    /// report.
    /// </summary>
    private async Task<FirstPassResult> RunExhaustiveSweepAsync(
        SessionContext context,
        AppSettings settings,
        bool allowRunWithoutCeiling,
        IExhaustiveAnalyzer engine,
        CancellationToken ct)
    {
        var exhaustiveSettings = ExhaustiveAnalysisSettingsFactory.FromAppSettings(settings);
        if (allowRunWithoutCeiling)
        {
            // The flag can only switch the no-ceiling option on; when it is false the value from
            // settings is kept.
            exhaustiveSettings = exhaustiveSettings with { AllowRunWithoutCeiling = true };
        }

        var accumulated = new List<FindingCard>();
        _findingsPanel.BeginExhaustive("Exhaustive sweep — starting…");
        FindingsSummaryForGuards?.MarkStale("sweep in progress", 0);
        ExhaustiveAnalysisProgress? latest = null;
        // Captured once, so every progress and batch callback of this sweep carries the generation
        // it started under, even if a new session begins midway.
        var generation = Volatile.Read(ref _sessionGeneration);
        var progress = new SyncProgress<ExhaustiveAnalysisProgress>(p =>
        {
            // Keeps only the most recent report; it is read after RunAsync returns for the token
            // totals and the stop reason.
            latest = p;
            PostExhaustiveProgress(generation, p);
        });

        try
        {
            await engine.RunAsync(
                context,
                exhaustiveSettings,
                progress,
                // Findings from each batch are collected (and shown) as they arrive, so a later
                // batch failure still leaves the earlier findings in place.
                batch => OnExhaustiveBatchCompleted(generation, accumulated, batch, context),
                ct).ConfigureAwait(true);
        }
        catch (ExhaustiveCeilingUnpriceableException ex)
        {
            // The message points to Run Exhaustive…, which can run the sweep with an explicit
            // no-ceiling confirmation.
            LogExhaustiveRefusedUnpriceable(ex.WireModelId ?? "(unknown)");
            return new FirstPassResult(
                Array.Empty<FindingCard>(),
                [string.Create(CultureInfo.InvariantCulture,
                    $"Exhaustive sweep did not run: {ex.Message} Use Run Exhaustive… to run it with an explicit no-ceiling confirmation.")],
                0,
                0,
                ex.Message,
                null);
        }

        // Totals above int.MaxValue are clamped before the cast instead of overflowing; with no
        // report at all, both counts are 0.
        var inputTokens = latest is null ? 0 : (int)Math.Min(latest.InputTokensSoFar, int.MaxValue);
        var outputTokens = latest is null ? 0 : (int)Math.Min(latest.OutputTokensSoFar, int.MaxValue);

        // Only the "batch-failed" stop reason is handled here; any other stop reason falls through
        // to the normal result with whatever was accumulated.
        if (latest is not null && latest.StopReason == "batch-failed")
        {
            // An empty FailureReason is replaced with generic text, so the user message never ends
            // in a bare colon.
            var reason = latest.FailureReason.Length > 0 ? latest.FailureReason : "the model's analysis call failed";
            LogExhaustiveBatchFailedSurfaced(reason, accumulated.Count);

            // With nothing analyzed, the reason goes in the same position as the unpriceable
            // message. With partial findings, that position is null and the findings are returned
            // with an explanatory note.
            if (accumulated.Count == 0)
            {
                return new FirstPassResult(
                    Array.Empty<FindingCard>(),
                    [string.Create(CultureInfo.InvariantCulture,
                        $"Exhaustive sweep stopped: {reason}. Nothing was analyzed — pick a different model in Run Exhaustive…, or retry.")],
                    inputTokens,
                    outputTokens,
                    reason,
                    null);
            }

            return new FirstPassResult(
                accumulated,
                [string.Create(CultureInfo.InvariantCulture,
                    $"Exhaustive sweep stopped after batch {latest.BatchesCompleted:N0} of {latest.TotalBatches:N0}: {reason}. The findings shown are from the batches that completed.")],
                inputTokens,
                outputTokens,
                null,
                null);
        }

        return new FirstPassResult(accumulated, Array.Empty<string>(), inputTokens, outputTokens, null, null);
    }

    private async Task<string> WritePastedTextToTempFileAsync(string text, CancellationToken ct)
    {
        // CreateDirectory also succeeds when the folder already exists, so it is safe to call on
        // every paste.
        var directory = Path.Combine(Path.GetTempPath(), "garneno", "pasted");
        Directory.CreateDirectory(directory);
        var stamp = _timeProvider.GetLocalNow().ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
        var path = Path.Combine(directory, string.Create(CultureInfo.InvariantCulture, $"pasted-log-{stamp}.log"));
        // Names collide when two pastes share a second; the second file becomes
        // pasted-log-{stamp}-2.log, then -3, and so on.
        var suffix = 2;
        while (File.Exists(path))
        {
            path = Path.Combine(directory, string.Create(CultureInfo.InvariantCulture, $"pasted-log-{stamp}-{suffix}.log"));
            suffix++;
        }

        await File.WriteAllTextAsync(path, text, ct).ConfigureAwait(true);
        return path;
    }

    /// <summary>
    /// Resumes a preflight that was held for user confirmation. It does nothing if nothing is held,
    /// a load is running, or the load pipeline has already been entered.
    /// </summary>
    private async Task StartHeldAnalysisAsync()
    {
        var held = _heldPreflight;
        if (held is null || IsLoading || _loadPipelineEntered)
        {
            return;
        }

        // A hold from an earlier session generation is discarded rather than run against a
        // different session.
        if (Volatile.Read(ref _sessionGeneration) != held.Generation)
        {
            ClearAnalyzeGate();
            return;
        }

        // The always-immediately choice is read before the gate is cleared, then persisted.
        var alwaysImmediately = _findingsPanel.AnalyzeGateAlwaysImmediately;
        ClearAnalyzeGate();
        if (alwaysImmediately)
        {
            try
            {
                // The update returns the same settings when the option is already on. A failure is
                // only logged so the analysis still starts, and CancellationToken.None keeps the
                // save independent of the load's cancellation.
                await _settingsStore.UpdateAsync(
                    s => s.AnalyzeImmediatelyOnLoad ? s : s with { AnalyzeImmediatelyOnLoad = true },
                    CancellationToken.None).ConfigureAwait(true);
            }
            catch (Exception ex) when (ex is not StackOverflowException and not OutOfMemoryException)
            {
                LogAnalyzeImmediatelyPersistFailed(ex);
            }
        }

        var context = held.Context;
        // An objective that is blank after normalization becomes null. The context is rebuilt only
        // when the objective differs ordinally from the one sampled at hold time. The held state
        // is updated either way, so a later re-arm carries the current objective.
        var normalized = NormalizeObjective(PendingObjective);
        var objective = normalized.Length == 0 ? null : normalized;
        if (!string.Equals(objective, held.SampledObjective, StringComparison.Ordinal))
        {
            context = context with { UserObjective = objective };
        }

        held = held with { Context = context, SampledObjective = objective };

        // Only rows still open are reset; sources closed while the analysis was held are left
        // untouched.
        foreach (var row in held.HeldRows)
        {
            if (OpenSources.Contains(row))
            {
                // The AI stage the hold marked skipped runs now, as in an immediate analysis.
                row.AiOutcome = StageOutcome.Pending;
                row.AiSkipReason = null;
                row.Stage = LoadStage.Detecting;
            }
        }

        // A source linked only to CancellationToken.None acts as a standalone cancellable source.
        // The finally block clears _activeLoadCts only if it still holds this instance, so a newer
        // load's source is not dropped.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(CancellationToken.None);
        _activeLoadCts = cts;
        var token = cts.Token;
        IsLoading = true;
        var stopwatch = Stopwatch.StartNew();
        try
        {
            using var phase = PhaseScope.StartRoot("analyze", _timeProvider, _auditLog);
            phase.SetDetail("sources", held.Context.Sources.Count.ToString(CultureInfo.InvariantCulture));
            var stopped = await RunEnrichmentAndAnalysisAsync(held, phase, stopwatch, false, null, token).ConfigureAwait(true);
            // Re-arming happens only if the session has not changed since the hold. Failed rows
            // are excluded from the re-armed hold.
            if (stopped && Volatile.Read(ref _sessionGeneration) == held.Generation)
            {
                ArmPreflight(
                    held with { HeldRows = [.. OpenSources.Where(s => s.Stage != LoadStage.Failed)] },
                    "Analysis stopped — nothing was added to Findings. Start again when you're ready.");
            }
        }
        finally
        {
            IsLoading = false;
            if (_activeLoadCts == cts)
            {
                _activeLoadCts = null;
            }
        }
    }

    /// <summary>
    /// Builds the dump's text lines in a fixed order: name and kind, optional fields, stack frames,
    /// hang summary, then the capped raw analyzer text. It then yields each line, checking
    /// cancellation before every one.
    /// </summary>
    private static async IAsyncEnumerable<LogLine> EnumerateDumpLinesAsync(
        DumpAnalysisResult dump,
        Guid sourceId,
        [EnumeratorCancellation] CancellationToken ct)
    {
        var lines = new List<string>(2)
        {
            string.Create(CultureInfo.InvariantCulture, $"Windows dump: {DumpListItem.FileNameOf(dump.Dump.FilePath)}"),
            string.Create(CultureInfo.InvariantCulture, $"Kind: {DescribeDumpKind(dump.Dump.Kind)}"),
        };

        AddDumpField(lines, "BugCheckCode", dump.BugCheckCode);

        var exceptionCode = dump.ExceptionCode;
        if (exceptionCode is { Length: > 0 })
        {
            var exceptionName = dump.ExceptionName;
            // With both values present this gives "code (name)"; without a name it gives the bare
            // code.
            var display = exceptionName is { Length: > 0 }
                ? string.Create(CultureInfo.InvariantCulture, $"{exceptionCode} ({exceptionName})")
                : exceptionCode;
            lines.Add(string.Create(CultureInfo.InvariantCulture, $"ExceptionCode: {display}"));
        }

        AddDumpField(lines, "Process", dump.ProcessName);
        AddDumpField(lines, "FaultingModule", dump.FaultingModule);
        AddDumpField(lines, "FaultingThread", dump.FaultingThreadId);
        AddDumpField(lines, "SymbolName", dump.SymbolName);
        AddDumpField(lines, "FailureBucket", dump.FailureBucketId);
        AddDumpField(lines, "ProbablyCausedBy", dump.ProbablyCausedBy);

        var frames = dump.StackFrames;
        if (frames is { Count: > 0 })
        {
            lines.Add("StackFrames:");
            // Blank frames are dropped, but the "StackFrames:" header is still added even if every
            // frame is blank.
            lines.AddRange(frames.Where(f => !string.IsNullOrWhiteSpace(f)));
        }

        var hangSummary = dump.HangSummary;
        if (hangSummary is { Length: > 0 })
        {
            lines.Add("HangSummary:");
            lines.AddRange(SplitNonBlankLines(hangSummary));
        }

        var raw = dump.RawAnalyzeText;
        // Oversized raw text is cut at the point chosen by TokenizerSafeCut. A cut of 0 means no
        // usable prefix, so a placeholder line replaces the text.
        if (raw.Length > MaxDumpRawAnalyzeChars)
        {
            var cut = TokenizerSafeCut.FindCut(raw, MaxDumpRawAnalyzeChars);
            raw = cut == 0 ? "[long token elided]" : raw.Substring(0, cut);
        }

        lines.AddRange(SplitNonBlankLines(raw));

        foreach (var line in lines)
        {
            ct.ThrowIfCancellationRequested();
            // Dump lines have no source file or position: each one carries the dump source's own id
            // and offset zero.
            yield return new LogLine(new LineRef(sourceId, 0L), line, null, null, null, null);
        }

        // This is the method's only await; it completes immediately and leaves the yielded output
        // unchanged.
        await Task.CompletedTask.ConfigureAwait(false);
    }
}
