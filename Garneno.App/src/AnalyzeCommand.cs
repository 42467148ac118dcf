/*
 * Runs a log file through loading and first-pass analysis from the command line, then turns the
 * outcome into an exit code. The session manager loads the file into a context. Its Lines count
 * decides whether analysis runs at all. The analyzer's result is printed as cards, warnings and
 * any skip reason. Only warnings that HasParseOrTransportError matches turn a finished run into a
 * failure.
 */
using System.Diagnostics;
using System.Globalization;
using Garneno.Core.Analysis;
using Garneno.Core.Sessions;
using Microsoft.Extensions.DependencyInjection;

namespace Garneno.App;

/// <summary>
/// Headless <c>--analyze &lt;path&gt;</c>. Drives the same services the GUI uses
/// (<see cref="ISessionManager"/> + <see cref="IFirstPassAnalyzer"/>) but prints a plain-text findings dump to stdout,
/// returns 0 when no parse/transport warnings fired, and prints elapsed time + token counts. Treat the stdout shape
/// as a contract.
/// </summary>
internal static class AnalyzeCommand
{
    /// <summary>
    /// ExitBadInput is returned only for a blank or nonexistent path, while ExitFailure covers both
    /// zero parsed lines and a matched warning.
    /// </summary>
    internal const int ExitPass = 0;
    internal const int ExitFailure = 1;
    internal const int ExitBadInput = 2;

    public static async Task<int> RunAsync(IServiceProvider services, string path)
    {
        ArgumentNullException.ThrowIfNull(services);
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            await Console.Error.WriteLineAsync($"--analyze: file not found: {path}").ConfigureAwait(false);
            return ExitBadInput;
        }

        var sessions = services.GetRequiredService<ISessionManager>();
        var analyzer = services.GetRequiredService<IFirstPassAnalyzer>();
        long fileSize = new FileInfo(path).Length;

        Console.WriteLine("=== Garneno --analyze ===");
        // Invariant culture fixes the N0 grouping, so 1234567 bytes prints as "1,234,567" whatever
        // the machine locale is, which keeps the stdout shape stable.
        Console.WriteLine(string.Create(CultureInfo.InvariantCulture, $"File: {path} ({fileSize:N0} bytes)"));

        var loadSw = Stopwatch.StartNew();
        var ctx = await sessions.LoadFileAsync(path).ConfigureAwait(false);
        loadSw.Stop();

        // The note is added only when the context carries a sample basis, giving for example ",
        // sampled 5,000/120,000 lines"; otherwise the Loaded line ends at the bucket count.
        string sampleNote = ctx.SampleBasis is { } basis
            ? string.Create(CultureInfo.InvariantCulture, $", sampled {basis.SampleLines:N0}/{basis.TotalLines:N0} lines")
            : string.Empty;
        Console.WriteLine(string.Create(CultureInfo.InvariantCulture,
            $"Loaded in {loadSw.ElapsedMilliseconds:N0} ms — sources={ctx.Sources.Count}, " +
            $"templates={ctx.Templates.Count}, entities={ctx.Entities.Count}, timelineBuckets={ctx.Timeline.Count}{sampleNote}"));

        // The line count is read from the session manager rather than the context, after the load
        // has finished. A zero count returns before AnalyzeAsync is ever called.
        if (sessions.Lines.Count == 0)
        {
            await Console.Error.WriteLineAsync(string.Create(CultureInfo.InvariantCulture,
                $"RESULT: FAIL — parsed 0 lines from {path}; the file is empty or no parser matched.")).ConfigureAwait(false);
            return ExitFailure;
        }

        var analyzeSw = Stopwatch.StartNew();
        var result = await analyzer.AnalyzeAsync(ctx).ConfigureAwait(false);
        analyzeSw.Stop();

        Console.WriteLine(string.Create(CultureInfo.InvariantCulture,
            $"Analyzed in {analyzeSw.ElapsedMilliseconds:N0} ms — tokens in/out = {result.InputTokens}/{result.OutputTokens}"));
        Console.WriteLine(string.Create(CultureInfo.InvariantCulture, $"--- Findings: {result.Cards.Count} card(s) ---"));
        foreach (var card in result.Cards)
            Console.WriteLine(string.Create(CultureInfo.InvariantCulture,
                $"  [{card.Icon}] {card.Title}  ({card.Citations.Count} citation(s), scope={card.Scope})"));

        // Warnings are printed whenever any exist but do not by themselves fail the run; only the
        // check below decides that.
        if (result.Warnings.Count > 0)
        {
            Console.WriteLine(string.Create(CultureInfo.InvariantCulture, $"--- Warnings: {result.Warnings.Count} ---"));
            foreach (var warning in result.Warnings)
                Console.WriteLine($"  ! {warning}");
        }

        // A skip reason is printed for information only and never changes the exit code.
        if (!string.IsNullOrEmpty(result.SkipReason))
            Console.WriteLine($"Skip reason: {result.SkipReason}");

        if (HasParseOrTransportError(result.Warnings))
        {
            await Console.Error.WriteLineAsync("RESULT: FAIL — analysis surfaced a parse/transport error.").ConfigureAwait(false);
            return ExitFailure;
        }

        Console.WriteLine(string.Create(CultureInfo.InvariantCulture,
            $"RESULT: PASS — {result.Cards.Count} finding(s), no parse/transport errors."));
        return ExitPass;
    }

    /// <summary>
    /// Matching is a case-insensitive substring test, so a warning that mentions "json" anywhere,
    /// such as "invalid Json in reply", counts as a parse error; an empty list returns false.
    /// </summary>
    internal static bool HasParseOrTransportError(IReadOnlyList<string> warnings)
    {
        ArgumentNullException.ThrowIfNull(warnings);
        foreach (var line in warnings)
        {
            if (line.Contains("JSON", StringComparison.OrdinalIgnoreCase) ||
                line.Contains("LLM request failed", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }
}
