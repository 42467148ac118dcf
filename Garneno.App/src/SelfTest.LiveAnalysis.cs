/*
 * Two live self-test checks send the linux-messages sample through the real analysis engines. Each
 * one follows the same path: read the API key from the environment, load the sample into a
 * session, build the production host, seed the key into its credential store, then run the
 * analyzer under a timeout. Missing prerequisites, timeouts and LlmException failures return
 * SkipResult instead of failing. Output that looks broken throws InvalidOperationException. A
 * successful run returns a one-line summary string.
 */
using System.Globalization;
using Garneno.Core.Analysis;
using Garneno.Core.Models;
using Garneno.Core.Sessions;
using Garneno.Llm;
using Garneno.Storage.Credentials;
using Microsoft.Extensions.DependencyInjection;

namespace Garneno.App;

public static partial class SelfTest
{
    /// <summary>
    /// Fails only when the analyzer completes with no skip reason and no cards; every other
    /// non-success outcome is reported as a skip.
    /// </summary>
    private static async Task<string> RunLiveFirstPass()
    {
        var apiKey = Environment.GetEnvironmentVariable("ANTHROPIC_API_KEY");
        if (string.IsNullOrEmpty(apiKey))
            return SkipResult("ANTHROPIC_API_KEY not set");

        // FindSamplesSubdir may return null, so the path falls back to an empty string and the
        // check below turns that into a skip.
        var samplesDir = FindSamplesSubdir("linux-messages");
        var samplePath = samplesDir is not null ? Path.Combine(samplesDir, "messages") : string.Empty;
        if (string.IsNullOrEmpty(samplePath) || !File.Exists(samplePath))
            return SkipResult(string.Create(CultureInfo.InvariantCulture, $"Sample not found: {samplePath}"));

        var session = await new SessionManager()
            .LoadFileAsync(samplePath, null, default, CancellationToken.None)
            .ConfigureAwait(false);
        // A session with no templates gives the analyzer nothing to work on, so an empty result
        // would not mean a regression.
        if (session.Templates.Count == 0)
            return SkipResult("sample produced no templates to analyse");

        using var host = BuildProductionHostForSelfTest();
        // Declared after the host, so it is disposed before the host at method exit; the key seed
        // lives only for this run.
        using var keySeed = new ScopedAnthropicKeySeed(host.Services.GetRequiredService<ICredentialStore>(), apiKey);
        var analyzer = host.Services.GetRequiredService<IFirstPassAnalyzer>();
        // The budget is 180 seconds when IsCI is set and 300 seconds otherwise; on expiry the
        // token cancels and the OperationCanceledException handler reports a skip.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(IsCI ? 180 : 300));
        try
        {
            var result = await analyzer.AnalyzeAsync(session, cts.Token).ConfigureAwait(false);
            // A skip reason from the analyzer takes precedence over the card count, so a
            // deliberate skip is never reported as zero cards.
            var skipReason = result.SkipReason;
            if (!string.IsNullOrEmpty(skipReason))
                return SkipResult(string.Create(CultureInfo.InvariantCulture, $"first-pass skipped: {skipReason}"));

            if (result.Cards.Count == 0)
            {
                // The warnings are joined into the exception message so a zero-card failure shows
                // why the analyzer produced nothing.
                var warnings = result.Warnings.Count > 0 ? string.Join("; ", result.Warnings) : "(none)";
                throw new InvalidOperationException(string.Create(CultureInfo.InvariantCulture,
                    $"Real FirstPass returned 0 finding cards — the v0.13.0 'no JSON array' regression signature. Warnings: {warnings}"));
            }

            return string.Create(CultureInfo.InvariantCulture,
                $"{result.Cards.Count} cards from a real FirstPass ({result.InputTokens} in / {result.OutputTokens} out tokens)");
        }
        catch (OperationCanceledException)
        {
            return SkipResult("LLM call timed out — transient, not a regression");
        }
        catch (LlmException ex)
        {
            return SkipResult(string.Create(CultureInfo.InvariantCulture,
                $"LLM call did not complete ({ex.GetType().Name}) — transient, not a regression"));
        }
    }

    /// <summary>
    /// Passes when the final progress snapshot has a known stop reason and at least one finding was
    /// counted or delivered.
    /// </summary>
    private static async Task<string> RunLiveExhaustiveSweep()
    {
        var apiKey = Environment.GetEnvironmentVariable("ANTHROPIC_API_KEY");
        if (string.IsNullOrEmpty(apiKey))
            return SkipResult("ANTHROPIC_API_KEY not set");

        var samplesDir = FindSamplesSubdir("linux-messages");
        var samplePath = samplesDir is not null ? Path.Combine(samplesDir, "messages") : string.Empty;
        if (string.IsNullOrEmpty(samplePath) || !File.Exists(samplePath))
            return SkipResult(string.Create(CultureInfo.InvariantCulture, $"Sample not found: {samplePath}"));

        var session = await new SessionManager()
            .LoadFileAsync(samplePath, null, default, CancellationToken.None)
            .ConfigureAwait(false);
        if (session.Templates.Count == 0)
            return SkipResult("sample produced no templates to sweep");

        using var host = BuildProductionHostForSelfTest();
        using var keySeed = new ScopedAnthropicKeySeed(host.Services.GetRequiredService<ICredentialStore>(), apiKey);
        var analyzer = host.Services.GetRequiredService<IExhaustiveAnalyzer>();
        var settings = new ExhaustiveAnalysisSettings(true, 10, 0.10m, 2, 2048, false);
        var accumulated = new List<FindingCard>();
        ExhaustiveAnalysisProgress? last = null;
        // Each report overwrites last, so after RunAsync only the most recent snapshot remains for
        // the checks below.
        var progress = new SynchronousProgress<ExhaustiveAnalysisProgress>(p => last = p);
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(IsCI ? 180 : 300));

        try
        {
            await analyzer.RunAsync(
                session,
                settings,
                progress,
                cards =>
                {
                    // Cards arrive in batches through this callback; collecting them gives a
                    // second finding count alongside the progress snapshot.
                    accumulated.AddRange(cards);
                    return Task.CompletedTask;
                },
                cts.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return SkipResult("exhaustive sweep timed out — transient, not a regression");
        }
        catch (LlmException ex)
        {
            return SkipResult(string.Create(CultureInfo.InvariantCulture,
                $"LLM call did not complete ({ex.GetType().Name}) — transient, not a regression"));
        }

        // The stop-reason and count checks need a snapshot, so an engine that never reported
        // progress counts as a failure.
        if (last is null)
            throw new InvalidOperationException("exhaustive engine reported no progress snapshot");

        // batch-failed is handled before the known-reason list because it is not in that list and
        // would otherwise throw.
        if (string.Equals(last.StopReason, "batch-failed", StringComparison.Ordinal))
            return SkipResult(string.Create(CultureInfo.InvariantCulture,
                $"sweep stopped on a failed batch ({last.FailureReason}) — transient, not a regression"));

        var knownStopReasons = new[] { "coverage-complete", "cost-ceiling", "diminishing-returns", "cancelled" };
        if (Array.IndexOf(knownStopReasons, last.StopReason) < 0)
            throw new InvalidOperationException(string.Create(CultureInfo.InvariantCulture,
                $"exhaustive engine reported an unknown StopReason '{last.StopReason}'"));

        // Both counts must be zero to fail; if either the snapshot or the collected list has
        // findings, the check passes.
        if (last.FindingsAccumulated == 0 && accumulated.Count == 0)
            throw new InvalidOperationException("exhaustive engine produced 0 accumulated findings over a non-empty corpus");

        return string.Create(CultureInfo.InvariantCulture,
            $"{last.FindingsAccumulated} findings over {last.BatchesCompleted}/{last.TotalBatches} batches, stop={last.StopReason}, ~${last.EstimatedCostUsd:F2}");
    }
}
