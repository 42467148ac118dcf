/*
 * Runs a fixed list of self-checks and turns each outcome into one status line. RunAsync awaits
 * three checks in order: a project save-and-reopen round trip on a syslog sample, a PanGPS parser
 * and format-detector check, and an external unit-test run. A check reports failure by throwing
 * InvalidOperationException. Returned text that starts with "SKIP" is reported as SKIP, and any
 * other returned text as OK. The sample names are relative paths, so they resolve against the
 * process's current directory.
 */
using System.Globalization;
using Garneno.App.SelfTesting;

namespace Garneno.App;

public static partial class SelfTest
{
    public static async Task<string> RunAsync(string runFolder)
    {
        // A missing sample file makes its check return a skip result instead of failing.
        var syslogSample = "SysLogGD.txt";
        var panGpsSample = "PanGPS.log";
        // Assigned through the unit-test phase's onResult callback once the runner finishes.
        UnitTestResult? unitTestResult = null;
        // Each check is wrapped in a lambda so it runs only when the loop reaches it, inside that
        // loop's try block.
        var tests = new List<(string Name, Func<Task<string>> Run)>
        {
            ("storage round-trip", () => TestProjectRoundTripAsync(syslogSample)),
            ("pangps parser", () => TestGlobalProtectParserAsync(panGpsSample)),
            ("unit tests", () => RunUnitTestPhaseAsync(runFolder, _ => { }, r => unitTestResult = r))
        };

        var lines = new List<string>();
        foreach (var (name, run) in tests)
        {
            // The catch order matters: InvalidOperationException carries a check's own failure
            // message, FileNotFoundException counts as a skip, and the general catch comes last
            // and adds the exception type name.
            try
            {
                var result = await run();
                lines.Add(result.StartsWith("SKIP", StringComparison.Ordinal)
                    ? $"SKIP: {name}: {result}"
                    : $"OK: {name}: {result}");
            }
            catch (InvalidOperationException ex) { lines.Add($"FAIL: {name}: {ex.Message}"); }
            catch (FileNotFoundException ex) { lines.Add($"SKIP: {name}: {ex.Message}"); }
            catch (Exception ex) { lines.Add($"FAIL: {name}: {ex.GetType().Name}: {ex.Message}"); }
        }

        // Produces lines such as "OK: pangps parser: …", joined with the platform newline.
        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// Builds the production host, creates a new project with one syslog source, and saves it to a
    /// temporary .lila file. It then checks the file's first bytes, reopens the file and confirms
    /// that the source's log was extracted to a non-empty file.
    /// </summary>
    private static async Task<string> TestProjectRoundTripAsync(string syslogSample)
    {
        if (!File.Exists(syslogSample)) return SkipResult("Sample not found: " + syslogSample);
        using var host = BuildProductionHostForSelfTest();
        var projects = Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions.GetRequiredService<Garneno.Projects.IProjectManager>(host.Services);
        // The GUID in "N" format is 32 hex digits with no hyphens, so each run gets its own
        // folder, which the finally block removes.
        var tempDir = Path.Combine(Path.GetTempPath(),
            string.Create(CultureInfo.InvariantCulture, $"garneno-selftest-project-{Guid.NewGuid():N}"));
        Directory.CreateDirectory(tempDir);
        var filePath = Path.Combine(tempDir, "selftest.lila");
        try
        {
            // New, save, header read and reopen all share one 60-second budget.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(60));
            var document = await projects.NewAsync(cts.Token).ConfigureAwait(false);
            var source = new Garneno.Projects.ProjectSource(
                Path.GetFileName(syslogSample),
                syslogSample,
                null,
                "syslog",
                null,
                null);
            // The with-expression makes a copy with Sources replaced, and the result is reassigned
            // because the instance from NewAsync is left as it was.
            document = document with
            {
                Sources = [source]
            };

            await projects.SaveAsAsync(document, filePath, true, cts.Token).ConfigureAwait(false);

            var saved = new FileInfo(filePath);
            if (!saved.Exists || saved.Length == 0)
            {
                throw new InvalidOperationException(string.Create(CultureInfo.InvariantCulture, $".lila was not written or is empty: {filePath}"));
            }

            var magic = new byte[4];
            await using (var stream = File.OpenRead(filePath))
            {
                var read = await stream.ReadAsync(magic.AsMemory(0, 4), cts.Token).ConfigureAwait(false);
                // 50 4B 03 04 is the ZIP local-file-header signature; a file shorter than four
                // bytes, or a read that returns fewer bytes, also fails here.
                if (read < 4 || magic[0] != 0x50 || magic[1] != 0x4B || magic[2] != 0x03 || magic[3] != 0x04)
                {
                    throw new InvalidOperationException(string.Create(CultureInfo.InvariantCulture, $".lila is not a valid ZIP archive (bad local-file-header magic): {filePath}"));
                }
            }

            var reopened = await projects.OpenAsync(filePath, cts.Token).ConfigureAwait(false);
            if (reopened.Sources.Count != document.Sources.Count)
            {
                throw new InvalidOperationException(string.Create(CultureInfo.InvariantCulture,
                    $"Round-trip source count mismatch: saved {document.Sources.Count}, reopened {reopened.Sources.Count}."));
            }

            // Index 0 exists because the reopened count equals the one source that was saved.
            var embedded = reopened.Sources[0];
            if (!File.Exists(embedded.OriginalPath))
            {
                throw new InvalidOperationException(string.Create(CultureInfo.InvariantCulture, $"Embedded log was not extracted on reopen: {embedded.OriginalPath}"));
            }

            var embeddedLength = new FileInfo(embedded.OriginalPath).Length;
            if (embeddedLength == 0)
            {
                throw new InvalidOperationException(string.Create(CultureInfo.InvariantCulture, $"Embedded log extracted to a 0-byte file: {embedded.OriginalPath}"));
            }

            return string.Create(CultureInfo.InvariantCulture,
                $"saved {saved.Length}-byte .lila (valid ZIP); reopened {reopened.Sources.Count} source(s); embedded log readable ({embeddedLength} bytes)");
        }
        finally
        {
            // Recursive delete removes the .lila and any other contents, whether the check passed
            // or threw.
            if (Directory.Exists(tempDir)) Directory.Delete(tempDir, true);
        }
    }

    private static async Task<string> TestGlobalProtectParserAsync(string panGpsSample)
    {
        if (!File.Exists(panGpsSample)) return SkipResult("Sample not found: " + panGpsSample);
        var parser = new Garneno.Core.Parsing.PanGpsLogParser();
        var total = 0;
        var withTs = 0;
        var sev = 0;
        // Keeps the severity of the last line that had one; lines without a severity do not reset
        // it.
        Garneno.Core.Models.Severity? last = null;
        await foreach (var line in parser.ParseAsync(panGpsSample, Guid.NewGuid()).ConfigureAwait(false))
        {
            total++;
            if (line.TimestampUtc is not null) withTs++;
            if (line.Severity is { } s) { sev++; last = line.Severity; }
        }
        // This guard also keeps the percentage below from dividing by zero.
        if (total == 0) throw new InvalidOperationException("No lines parsed by PanGPS parser");
        if (last != Garneno.Core.Models.Severity.Critical)
            throw new InvalidOperationException($"Expected last line severity Critical, got {last}");
        string detected = await new Garneno.Core.Parsing.FormatDetector().DetectAsync(panGpsSample).ConfigureAwait(false);
        if (!string.Equals(detected, "pangps", StringComparison.Ordinal))
            throw new InvalidOperationException($"FormatDetector returned '{detected}' for PanGPS.log, expected '{"pangps"}'");
        var fmt = System.Globalization.CultureInfo.InvariantCulture;
        // For example, 200 lines with 150 timestamps gives "150 (75.0%) with timestamps".
        return string.Create(fmt, $"{total} lines, {withTs} ({withTs * 100.0 / total:F1}%) with timestamps, {sev} with severity, detector=OK");
    }

    /// <summary>
    /// onResult is called before the status is examined, so the caller receives the result even
    /// when a Failed status makes this method throw.
    /// </summary>
    private static async Task<string> RunUnitTestPhaseAsync(string runFolder, Action<string> log, Action<UnitTestResult> onResult)
    {
        var result = await Garneno.App.SelfTesting.UnitTestRunner.RunAsync(runFolder).ConfigureAwait(false);
        onResult(result);
        if (result.LogPath != null) log("    unit-test output: " + result.LogPath);
        var tally = string.Create(System.Globalization.CultureInfo.InvariantCulture,
            $"{result.Total} tests, {result.Passed} pass / {result.Failed} fail / {result.Skipped} skip in {result.Duration.TotalSeconds:F1}s");
        // A Failed status throws, so RunAsync reports FAIL with the tally. Skipped becomes skip
        // text, and every other status returns the tally, which is reported as OK.
        return result.Status switch {
            UnitTestStatus.Skipped => SkipResult(result.Notes ?? "test runner skipped"),
            UnitTestStatus.Failed => throw new InvalidOperationException($"{tally} — {result.Notes ?? "see unit-tests.log"}"),
            _ => tally,
        };
    }
}
