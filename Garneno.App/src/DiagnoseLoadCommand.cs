using System.Diagnostics;
using System.Globalization;
using Garneno.Core.Analysis;
using Garneno.Core.Models;
using Garneno.Core.Sessions;
using Microsoft.Extensions.DependencyInjection;

namespace Garneno.App;

/// <summary>
/// <c>--diagnose-load</c>: a headless instrumentation path that loads each given file through
/// the app's DI-resolved <see cref="ISessionManager"/> and reports, per file, when detection and
/// parsing began, when loading finished, the detected format and the number of parsed lines,
/// followed by the resulting template, entity and timeline-bucket counts.
///
/// <para>Exit 0 = every file parsed more than zero lines; exit 1 = at least one file was
/// missing, errored or parsed zero lines; exit 2 = no paths were given.</para>
/// </summary>
internal static class DiagnoseLoadCommand
{
    /// <summary>Every requested file loaded AND produced &gt;0 parsed lines.</summary>
    internal const int ExitPass = 0;

    /// <summary>At least one file was missing, errored, or parsed zero lines.</summary>
    internal const int ExitFailure = 1;

    /// <summary>Bad invocation (no paths).</summary>
    internal const int ExitBadInput = 2;

    /// <param name="services">The DI container the <see cref="ISessionManager"/> is resolved from.</param>
    public static async Task<int> RunAsync(
        IServiceProvider services,
        IReadOnlyList<string> paths,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(paths);

        Console.WriteLine("=== Garneno --diagnose-load ===");

        if (paths.Count == 0)
        {
            await Console.Error.WriteLineAsync(
                    "--diagnose-load requires at least one path: --diagnose-load <path> [<path>…]")
                .ConfigureAwait(false);
            return ExitBadInput;
        }

        var sessionManager = services.GetRequiredService<ISessionManager>();

        var total = Stopwatch.StartNew();
        Console.WriteLine(string.Create(CultureInfo.InvariantCulture,
            $"entry: {paths.Count} file(s) to load — first-pass: skipped (diagnose mode)"));
        Console.WriteLine(new string('-', 96));

        var failedCount = 0;
        var erroredCount = 0;

        SessionContext? lastContext = null;
        for (var i = 0; i < paths.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            var path = paths[i];
            Console.WriteLine(string.Create(CultureInfo.InvariantCulture, $"[{i + 1}/{paths.Count}] {path}"));

            // Missing or blank paths count as errored, not zero-line, and never reach the session
            // manager.
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                erroredCount++;
                Console.WriteLine("    file not found — skipping");
                continue;
            }

            var fileLength = SafeFileLength(path);
            Console.WriteLine(string.Create(CultureInfo.InvariantCulture,
                $"    entry            +{total.ElapsedMilliseconds,6}ms  ({fileLength:N0} bytes on disk)"));

            var phaseSw = Stopwatch.StartNew();
            long lastDetectMs = 0, lastParseStartMs = 0, lastDoneMs = 0, lastLinesParsed = 0;
            string detectedFormat = "?";
            var seenPhases = new HashSet<string>(StringComparer.Ordinal);
            // Reports are handled synchronously on the reporting thread, in the order the load
            // makes them, so every report has been applied before the await resumes.
            var progress = new SyncProgress<LoadProgress>(p =>
            {
                // First occurrence of each phase = moment that stage began.
                var isFirstSeen = seenPhases.Add(p.Phase);
                var t = phaseSw.ElapsedMilliseconds;
                switch (p.Phase)
                {
                    case "Detecting":
                        if (isFirstSeen) lastDetectMs = t;
                        break;
                    case "Parsing":
                        if (isFirstSeen)
                        {
                            lastParseStartMs = t;
                            if (!string.IsNullOrEmpty(p.Format))
                                detectedFormat = p.Format;
                        }

                        // Parsing reports repeat, so the line count is refreshed on every one of
                        // them, not just the first.
                        lastLinesParsed = p.LinesParsed;
                        break;
                    case "Done":
                        lastDoneMs = t;
                        lastLinesParsed = p.LinesParsed;
                        if (!string.IsNullOrEmpty(p.Format))
                            detectedFormat = p.Format;
                        break;
                }
            });

            // Count taken before the load so that only a source appended by this call is
            // attributed to this file.
            var sourcesBefore = sessionManager.Sources.Count;

            try
            {
                lastContext = await sessionManager
                    .LoadFileAsync(path, progress, SourceOrigin.DroppedFile, ct)
                    .ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex) when (ex is not (StackOverflowException or OutOfMemoryException))
            {
                erroredCount++;
                Console.WriteLine(string.Create(CultureInfo.InvariantCulture,
                    $"    load FAILED      +{total.ElapsedMilliseconds,6}ms  {ex.GetType().Name}: {ex.Message}"));
                continue;
            }

            phaseSw.Stop();

            // Attribute the load to this specific file by taking the newly-appended source, not the
            // running shared counters.
            var appendedSource = sessionManager.Sources.Count > sourcesBefore
                ? sessionManager.Sources[^1]
                : null;

            // The appended source's line count wins over progress, because progress reports can
            // lag behind the final count.
            var parsedLineCount = appendedSource?.LineCount ?? lastLinesParsed;
            if (appendedSource is not null && !string.IsNullOrEmpty(appendedSource.Format))
                detectedFormat = appendedSource.Format;
            Console.WriteLine(string.Create(CultureInfo.InvariantCulture,
                $"    detect           +{lastDetectMs,6}ms  format={detectedFormat}"));
            Console.WriteLine(string.Create(CultureInfo.InvariantCulture,
                $"    parse            +{lastParseStartMs,6}ms  → done +{lastDoneMs,6}ms  ({parsedLineCount:N0} lines, {appendedSource?.ByteLength ?? fileLength:N0} bytes)"));
            if (parsedLineCount == 0)
            {
                failedCount++;
                Console.WriteLine("    RESULT: FAIL — parsed 0 lines (empty file or no parser matched)");
            }
            else
            {
                Console.WriteLine(string.Create(CultureInfo.InvariantCulture, $"    RESULT: ok — {parsedLineCount:N0} line(s)"));
            }
        }

        // No file was loaded successfully: obtain the session context from an empty batch load.
        if (lastContext is null)
        {
            var batch = await sessionManager
                .LoadFilesAsync(Array.Empty<string>(), _ => null, null, null, ct)
                .ConfigureAwait(false);
            lastContext = batch.Context;
        }
        total.Stop();

        Console.WriteLine(new string('-', 96));
        Console.WriteLine(string.Create(CultureInfo.InvariantCulture, $"templates        {lastContext.Templates.Count:N0}"));
        Console.WriteLine(string.Create(CultureInfo.InvariantCulture, $"entities         {lastContext.Entities.Count:N0}"));
        Console.WriteLine(string.Create(CultureInfo.InvariantCulture, $"timeline buckets {lastContext.Timeline.Count:N0}"));
        Console.WriteLine("first-pass       skipped (diagnose mode)");
        Console.WriteLine(new string('-', 96));

        // Passes only when every file parsed at least one line.
        var fileCount = paths.Count;
        // For example, 5 paths with 1 zero-line and 1 errored gives 3/5.
        var fileParsed = fileCount - failedCount - erroredCount;
        var allReached = failedCount == 0 && erroredCount == 0;
        var verdict = allReached ? "PASS" : "FAIL";
        var detail = string.Create(CultureInfo.InvariantCulture,
            $"{fileParsed}/{fileCount} file(s) parsed >0 lines ({failedCount} zero-line, {erroredCount} errored)");
        var totals = string.Create(CultureInfo.InvariantCulture,
            $"{sessionManager.Lines.Count:N0} total line(s) across {sessionManager.Sources.Count} source(s); elapsed {total.ElapsedMilliseconds}ms");
        Console.WriteLine(string.Create(CultureInfo.InvariantCulture, $"RESULT: {verdict} — {detail}; {totals}"));
        return allReached ? ExitPass : ExitFailure;
    }

    private static long SafeFileLength(string path)
    {
        // Any of these exceptions is reported as 0 bytes, so the timing line still prints; the
        // load attempt decides pass or fail.
        try { return new FileInfo(path).Length; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { return 0; }
    }

    private sealed class SyncProgress<T>(Action<T> handler) : IProgress<T>
    {
        public void Report(T value) => handler(value);
    }
}
