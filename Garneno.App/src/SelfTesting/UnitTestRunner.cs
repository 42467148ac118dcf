/*
 * Runs the test project through `dotnet test` in a child process and reports the pass and fail
 * counts from its TRX file. The dotnet executable is resolved first, then the project; either one
 * missing, or a failed spawn, returns a Skipped result with zero counts and no log. Stdout and
 * stderr are gathered asynchronously while the wait is bounded by the caller's token linked with a
 * 600-second ceiling. A cancelled or timed-out run kills the process tree, writes the log and
 * returns zero counts with an error; a finished run parses the TRX Counters and writes a
 * size-capped log. TRX parsing and log writing turn I/O failures into zeros or silence.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace Garneno.App.SelfTesting;

/// <summary>
/// Dogfooding pillar (d): shells out to <c>dotnet test</c> against the
/// Garneno.Tests project and parses the resulting TRX counters. Lets the
/// preflight panel show "X / Y unit tests passing" and write the full
/// stdout/stderr to <c>garneno-unit-tests.log</c> for support.
/// </summary>
/// <remarks>
/// Discovery is intentionally bounded: walk up from
/// <see cref="AppContext.BaseDirectory"/> looking for
/// <c>tests/Garneno.Tests/Garneno.Tests.csproj</c>. An explicit
/// <paramref name="testProjectOverride"/> path is honoured ahead of the
/// walk-up for hosts that run from a non-conventional layout.
/// </remarks>
public static class UnitTestRunner
{
    /// <summary>
    /// 600 seconds is the 10-minute ceiling; the same constant feeds both the timeout source and
    /// the timeout note in the log and error text.
    /// </summary>
    private const int DefaultTimeoutSeconds = 600;

    public static async Task<UnitTestResult> RunAsync(
        string outputDir,
        string? testProjectOverride = null,
        string? dotnetExecutableOverride = null,
        CancellationToken cancellationToken = default)
    {
        // Started before discovery, so Duration in the early Skipped results also covers the
        // discovery time.
        var sw = Stopwatch.StartNew();

        var dotnetPath = ResolveOverrideOrDiscover(dotnetExecutableOverride, FindDotnetExecutable);
        if (dotnetPath is null)
        {
            return new UnitTestResult(
                Skipped: true,
                Error: "dotnet executable not found on PATH (DOTNET_ROOT unset).",
                TotalTests: 0, Passed: 0, Failed: 0, Skipped_: 0,
                Duration: sw.Elapsed);
        }

        var projectPath = ResolveOverrideOrDiscover(testProjectOverride, FindTestProject);
        if (projectPath is null)
        {
            return new UnitTestResult(
                Skipped: true,
                Error: "Garneno.Tests project not found by walking up from app base directory.",
                TotalTests: 0, Passed: 0, Failed: 0, Skipped_: 0,
                Duration: sw.Elapsed);
        }

        Directory.CreateDirectory(outputDir);
        var logPath = Path.Combine(outputDir, "garneno-unit-tests.log");
        // The same name goes to the TRX logger and into trxPath below, so the file the logger
        // writes and the file parsed afterwards agree; the stamp has one-second resolution.
        var trxName = $"garneno-unit-tests-{DateTime.Now:yyyyMMdd-HHmmss}.trx";
        var resultsDir = Path.Combine(outputDir, "trx");
        Directory.CreateDirectory(resultsDir);
        // The logger puts LogFileName inside --results-directory, which is why trxPath is
        // resultsDir joined with trxName.
        var trxPath = Path.Combine(resultsDir, trxName);

        // Redirecting stdout and stderr needs UseShellExecute set to false.
        var psi = new ProcessStartInfo
        {
            FileName = dotnetPath,
            WorkingDirectory = Path.GetDirectoryName(projectPath)!,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        psi.ArgumentList.Add("test");
        psi.ArgumentList.Add(projectPath);
        psi.ArgumentList.Add("--logger");
        psi.ArgumentList.Add($"trx;LogFileName={trxName}");
        psi.ArgumentList.Add("--results-directory");
        psi.ArgumentList.Add(resultsDir);
        // Don't re-trigger ourselves: explicitly exclude integration tests
        // and UI tests from the self-run — those carry [LiveTest] + [UiTest]
        // and would attach Argus + fight us for the single-instance lock.
        psi.ArgumentList.Add("--filter");
        // In the test filter, "&" means AND, so a test tagged Live or Ui fails one of the two
        // conditions and is left out.
        psi.ArgumentList.Add("Category!=Live&Category!=Ui");

        var stdoutBuf = new StringBuilder();
        var stderrBuf = new StringBuilder();

        Process process;
        try
        {
            // A null from Process.Start is turned into an exception so it reaches the same Skipped
            // result as a spawn failure; cancellation is kept out of that catch.
            process = Process.Start(psi) ?? throw new InvalidOperationException("Process.Start returned null");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return new UnitTestResult(
                Skipped: true,
                Error: $"Failed to spawn dotnet test: {ex.Message}",
                TotalTests: 0, Passed: 0, Failed: 0, Skipped_: 0,
                Duration: sw.Elapsed);
        }

        using var _ = process;
        process.OutputDataReceived += (_, e) => { if (e.Data is not null) stdoutBuf.AppendLine(e.Data); };
        process.ErrorDataReceived += (_, e) => { if (e.Data is not null) stderrBuf.AppendLine(e.Data); };
        // The reads start only after both handlers are attached, and they drain both pipes while
        // the child runs, so a full pipe cannot stall it.
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();

        // Compose an external kill: cancellation token OR our 10-minute
        // ceiling. Either completes the wait, then we kill and degrade.
        using var timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(DefaultTimeoutSeconds));
        // Either the caller's token or the timeout cancels the linked token and ends the wait with
        // OperationCanceledException.
        using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeoutCts.Token);

        try
        {
            await process.WaitForExitAsync(linkedCts.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // A failed Kill is ignored, for example when the child has already exited; WaitForExit
            // then blocks until it is gone so ExitCode can be read.
            try { process.Kill(entireProcessTree: true); } catch { /* ignore */ }
            process.WaitForExit();
            // If both flags are set, the log note says timeout while Error reports "cancelled by
            // caller", because userCancelled decides Error.
            var timedOut = timeoutCts.IsCancellationRequested;
            var userCancelled = cancellationToken.IsCancellationRequested;
            var note = timedOut ? $"timeout ({DefaultTimeoutSeconds}s) exceeded" : "cancelled";
            await WriteLogAsync(logPath, stdoutBuf, stderrBuf, $"Garneno self-test cancelled ({note}) after {sw.Elapsed.TotalSeconds:F1}s. dotnet test exit code {process.ExitCode}.");
            return new UnitTestResult(
                Skipped: false,
                Error: userCancelled ? "cancelled by caller" : note,
                TotalTests: 0, Passed: 0, Failed: 0, Skipped_: 0,
                Duration: sw.Elapsed, LogPath: logPath);
        }

        // If the TRX file was never written, the counts come back as zeros while Error stays null;
        // the exit code appears only in the log trailer.
        var counts = ParseTrxCounts(trxPath);
        var trailer = $"Garneno self-test ran in {sw.Elapsed.TotalSeconds:F1}s with host-test parity (Category!=Live&Category!=Ui, exit {process.ExitCode}). " +
                      $"{counts.Passed}/{counts.Total} tests passed, {counts.Failed} failed, {counts.NotExecuted} not executed.";
        await WriteLogAsync(logPath, stdoutBuf, stderrBuf, trailer);

        return new UnitTestResult(
            Skipped: false,
            Error: null,
            TotalTests: counts.Total,
            Passed: counts.Passed,
            Failed: counts.Failed,
            Skipped_: counts.NotExecuted,
            Duration: sw.Elapsed,
            LogPath: logPath);
    }

    /// <summary>
    /// Parses the <c>Counters</c> element of a TRX file. Returns zeros
    /// (not an exception) for a missing / malformed file so the caller can
    /// degrade quietly.
    /// </summary>
    public static TrxCounts ParseTrxCounts(string trxPath)
    {
        // A null or blank path throws here and is not turned into zeros like the file and XML
        // failures below.
        ArgumentException.ThrowIfNullOrWhiteSpace(trxPath);
        if (!File.Exists(trxPath))
            return new TrxCounts(0, 0, 0, 0);

        try
        {
            var doc = XDocument.Load(trxPath);
            // TRX roots carry a default namespace, so Counters is first looked up in that
            // namespace, then without one.
            var ns = doc.Root?.GetDefaultNamespace() ?? XNamespace.None;
            var counters = doc.Descendants(ns + "Counters").FirstOrDefault()
                           ?? doc.Descendants("Counters").FirstOrDefault();
            if (counters is null)
                return new TrxCounts(0, 0, 0, 0);

            var total = ParseAttrInt(counters, "total");
            var passed = ParseAttrInt(counters, "passed");
            var failed = ParseAttrInt(counters, "failed");
            // Inconclusive tests are counted as not executed, so notExecuted="3" with
            // inconclusive="1" gives 4.
            var skipped = ParseAttrInt(counters, "notExecuted") + ParseAttrInt(counters, "inconclusive");
            return new TrxCounts(total, passed, failed, skipped);
        }
        catch (XmlException) { return new TrxCounts(0, 0, 0, 0); }
        catch (IOException) { return new TrxCounts(0, 0, 0, 0); }
        catch (UnauthorizedAccessException) { return new TrxCounts(0, 0, 0, 0); }
    }

    /// <summary>
    /// A missing or non-integer attribute counts as 0, parsed with invariant culture.
    /// </summary>
    private static int ParseAttrInt(XElement el, string name) =>
        int.TryParse(el.Attribute(name)?.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n)
            ? n
            : 0;

    private static async Task WriteLogAsync(string logPath, StringBuilder stdout, StringBuilder stderr, string trailer)
    {
        try
        {
            // Presized for both buffers plus room for the section headers and trailer.
            var sb = new StringBuilder(stdout.Length + stderr.Length + 256);
            if (stdout.Length > 0) sb.AppendLine("===== STDOUT =====").Append(stdout);
            if (stderr.Length > 0) sb.AppendLine("===== STDERR =====").Append(stderr);
            if (trailer is not null) sb.AppendLine("===== SELFTEST =====").AppendLine(trailer);

            var content = sb.ToString();
            // Total size cap (keep head+tail).
            const int totalCap = 1000 * 1024;
            // The cap is in chars, 1,024,000. For example, 1,500,000 chars keeps the first and
            // last 512,000 chars and reports 476,000 elided.
            if (content.Length > totalCap)
            {
                const int headKeep = 500 * 1024;
                const int tailKeep = 500 * 1024;
                var head = content[..headKeep];
                var tail = content[^tailKeep..];
                var elided = content.Length - totalCap;
                content = string.Create(CultureInfo.InvariantCulture,
                    $"{head}\n\n[...elided {elided} chars...]\n\n{tail}");
            }

            // Each run overwrites the previous log at the same path.
            await File.WriteAllTextAsync(logPath, content, Encoding.UTF8).ConfigureAwait(false);
        }
        catch (IOException) { /* swallow — log writing must not mask the real result */ }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// An override that does not exist yields null and does not fall back to discovery, so RunAsync
    /// reports Skipped.
    /// </summary>
    private static string? ResolveOverrideOrDiscover(string? @override, Func<string?> discover)
    {
        if (@override is null) return discover();
        return File.Exists(@override) ? @override : null;
    }

    /// <summary>
    /// Checks tests/Garneno.Tests/Garneno.Tests.csproj under the base directory and up to 11
    /// ancestors, stopping early at the filesystem root, where the parent is null or unchanged.
    /// </summary>
    private static string? FindTestProject()
    {
        var dir = AppContext.BaseDirectory;
        // Walk up to 12 levels (covers ./release/ layouts and test bin/Debug deep paths).
        for (var i = 0; i < 12; i++)
        {
            var candidate = Path.Combine(dir, "tests", "Garneno.Tests", "Garneno.Tests.csproj");
            if (File.Exists(candidate)) return candidate;

            var parent = Path.GetDirectoryName(dir);
            if (parent is null || string.Equals(parent, dir, StringComparison.Ordinal)) break;
            dir = parent;
        }

        return null;
    }

    private static string? FindDotnetExecutable()
    {
        var path = Environment.GetEnvironmentVariable("PATH");
        // With PATH unset or empty this returns at once, so DOTNET_ROOT is consulted only when
        // PATH has a value but none of its entries hold the executable.
        if (string.IsNullOrEmpty(path)) return null;

        // File.Exists does not add an extension, so Windows needs the explicit ".exe".
        var name = OperatingSystem.IsWindows() ? "dotnet.exe" : "dotnet";
        var sep = Path.PathSeparator;
        // PATH entries are tried in order and the first one holding the executable wins; an entry
        // that makes Path.Combine throw is skipped.
        foreach (var dir in path.Split(sep, StringSplitOptions.RemoveEmptyEntries))
        {
            try
            {
                var candidate = Path.Combine(dir, name);
                if (File.Exists(candidate)) return candidate;
            }
            catch (ArgumentException) { /* invalid path entry, skip */ }
        }

        var root = Environment.GetEnvironmentVariable("DOTNET_ROOT");
        if (!string.IsNullOrEmpty(root))
        {
            var candidate = Path.Combine(root, name);
            if (File.Exists(candidate)) return candidate;
        }

        return null;
    }
}
