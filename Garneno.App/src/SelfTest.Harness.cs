using System.Globalization;
using Garneno.Privacy;

namespace Garneno.App;

/// <summary>
/// The shared pieces of the <c>--selftest</c> harness: the phase result, the skip marker
/// <see cref="RunCheckAsync"/> reads, the CI switch, the sample lookup and the run folder, log
/// file and scrubbing that <see cref="RunAsync(string?, bool)"/> uses.
/// </summary>
public static partial class SelfTest
{
    private sealed record TestResult(string Name, bool Passed, string Detail, long ElapsedMs, bool Skipped);

    /// <summary>True under a CI runner (the same switches <c>SelfTestSummaryWriter</c> records).</summary>
    private static bool IsCI =>
        string.Equals(Environment.GetEnvironmentVariable("CI"), "true", StringComparison.Ordinal)
        || string.Equals(Environment.GetEnvironmentVariable("GITHUB_ACTIONS"), "true", StringComparison.Ordinal);

    /// <summary>A check's return value that <see cref="RunCheckAsync"/> records as skipped.</summary>
    private static string SkipResult(string reason) => "__SKIP__" + reason;

    /// <summary>
    /// The nearest <c>samples</c> folder, walking up from the program folder and then the
    /// working folder; null when neither has one.
    /// </summary>
    private static string? FindSamplesDir()
    {
        foreach (var start in new[] { AppContext.BaseDirectory, Environment.CurrentDirectory })
        {
            for (var dir = new DirectoryInfo(start); dir != null; dir = dir.Parent)
            {
                var candidate = Path.Combine(dir.FullName, "samples");
                if (Directory.Exists(candidate)) return candidate;
            }
        }
        return null;
    }

    private static string? FindSamplesSubdir(string name) =>
        FindSamplesDir() is { } samples && Directory.Exists(Path.Combine(samples, name)) ? Path.Combine(samples, name) : null;

    private static string? FindGlobalProtectSamplesDir() => FindSamplesSubdir("globalprotect");

    /// <summary>One folder per run under the log folder, named by the run's UTC start.</summary>
    private static string ResolveRunFolder(string logFolder, DateTimeOffset startedUtc) =>
        Path.Combine(Path.GetFullPath(logFolder),
            string.Create(CultureInfo.InvariantCulture, $"selftest-{startedUtc.UtcDateTime:yyyyMMdd-HHmmss}"));

    /// <summary>The run's <c>selftest.log</c>; null (console only) without a run folder or when it can't be opened.</summary>
    private static StreamWriter? OpenLogFile(string? runFolder)
    {
        if (runFolder == null) return null;
        try
        {
            return new StreamWriter(Path.Combine(runFolder, "selftest.log"), append: false) { AutoFlush = true };
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>The text with its identifiers tokenized through the run's shared map; unchanged when scrubbing is off.</summary>
    private static string ScrubText(string text, TokenizationService? tokens, TokenizationPolicy? policy, TokenMap? sharedMap) =>
        tokens == null || policy == null || string.IsNullOrEmpty(text)
            ? text
            : tokens.Tokenize(text, policy, sharedMap).Content;
}
