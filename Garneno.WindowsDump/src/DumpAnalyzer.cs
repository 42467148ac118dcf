/*
 * Analyzes one dump with the console debugger and turns the transcript into a DumpAnalysisResult.
 * The locator is asked first, and a missing debugger returns a result carrying only a SkipReason
 * with the install hints. Otherwise a symbol store is created for this one call and the debugger
 * runs against the dump with the store's symbol path. A timeout or a nonzero exit code also
 * returns a SkipReason result rather than throwing. Only a clean exit reaches Parse, which is
 * static and can read any transcript.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace Garneno.WindowsDump;

/// <summary>
/// Analyzes one dump with the console debugger (<c>!analyze -v</c> in the exception context)
/// through a temporary symbol store, and reads the fields of its transcript.
/// </summary>
public sealed partial class DumpAnalyzer(
    IDebuggerLocator locator,
    IDebuggerProcessRunner runner,
    ISymbolStoreFactory symbolStores) : IDumpAnalyzer
{
    /// <summary>
    /// Both commands go to the debugger as one semicolon-separated string: .ecxr first switches to
    /// the stored exception context, then the verbose analysis runs in that context.
    /// </summary>
    internal const string AnalyzeCommands = ".ecxr;!analyze -v";

    /// <summary>Symbol downloads on a first run can take minutes.</summary>
    internal static readonly TimeSpan AnalyzeTimeout = TimeSpan.FromMinutes(10);

    public async Task<DumpAnalysisResult> AnalyzeAsync(DumpFileInfo dump, SymbolStoreOptions symbolOptions, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(dump);
        ArgumentNullException.ThrowIfNull(symbolOptions);

        // The locator always returns an availability; a null Location means no executable was
        // found, and its install hints go into the skip message.
        var debugger = await locator.LocateAsync(ct).ConfigureAwait(false);
        if (debugger.Location is null)
        {
            return new DumpAnalysisResult
            {
                Dump = dump,
                SkipReason = $"The console debugger (cdb) is not installed. Install it with '{debugger.WinGetCommand}' or from {debugger.DownloadUrl}.",
            };
        }

        // The store is disposed when this method returns, whichever path it takes; per
        // SymbolStoreOptions, that deletes its cache folder when CleanOnExit is set.
        await using var store = symbolStores.Create(symbolOptions);
        var run = await runner.RunAsync(
            new DebuggerRunRequest(debugger.Location, dump.FilePath, AnalyzeCommands, store.SymbolPathValue, AnalyzeTimeout),
            ct).ConfigureAwait(false);
        // Checked before the exit code, so a run cut off by the timeout reports the timeout;
        // whatever output it wrote is still kept in RawAnalyzeText.
        if (run.TimedOut)
        {
            return new DumpAnalysisResult
            {
                Dump = dump,
                RawAnalyzeText = run.StandardOutput,
                SkipReason = string.Create(CultureInfo.InvariantCulture,
                    $"The debugger did not finish within {AnalyzeTimeout.TotalMinutes:0} minutes."),
            };
        }

        // A run that failed (an unreadable or truncated dump) leaves no analysis to read.
        if (run.ExitCode != 0)
        {
            return new DumpAnalysisResult
            {
                Dump = dump,
                RawAnalyzeText = run.StandardOutput,
                SkipReason = string.Create(CultureInfo.InvariantCulture,
                    $"The debugger could not analyze '{Path.GetFileName(dump.FilePath)}' (exit code {run.ExitCode}): {LastLine(run.StandardError)}"),
            };
        }

        return Parse(dump, run.StandardOutput);
    }

    /// <summary>
    /// TrimEntries also drops the '\r' of CRLF lines, and blank lines are removed, so
    /// "a\r\nb\r\n\r\n" gives "b"; empty stderr gives "no message".
    /// </summary>
    private static string LastLine(string text) =>
        text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).LastOrDefault() ?? "no message";

    /// <summary>Reads the <c>KEY: value</c> fields, the "Probably caused by" line and the stack of an analysis transcript.</summary>
    internal static DumpAnalysisResult Parse(DumpFileInfo dump, string transcript)
    {
        // TryAdd keeps the first line seen for each key, so a later line with the same key is
        // ignored.
        var fields = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (Match match in FieldRegex().Matches(transcript))
        {
            // With Multiline, '$' matches just before '\n', so a CRLF value still ends in '\r';
            // Trim removes it along with padding.
            fields.TryAdd(match.Groups["key"].Value, match.Groups["value"].Value.Trim());
        }

        // A key that is present but has an empty value counts as absent and yields null.
        string? Field(string key) => fields.TryGetValue(key, out var value) && value.Length > 0 ? value : null;

        string? exceptionCode = null, exceptionName = null;
        if (Field("EXCEPTION_CODE") is { } exception)
        {
            // For a value "0x1234 - Some name", the code is "0x1234" and the name is "Some name".
            // A value with no 0x literal is kept whole as the code, and one without " - " leaves
            // the name null.
            var code = HexRegex().Match(exception);
            exceptionCode = code.Success ? code.Value : exception;
            var dash = exception.IndexOf(" - ", StringComparison.Ordinal);
            exceptionName = dash >= 0 ? exception[(dash + 3)..].Trim() : null;
        }

        var bucket = Field("FAILURE_BUCKET_ID");
        var lines = transcript.Split('\n').Select(l => l.TrimEnd('\r')).ToList();
        // The stack is every line after the first line starting with "STACK_TEXT:", up to the
        // first blank or whitespace-only line. Each frame is trimmed. Without that header the
        // stack is empty.
        var stackStart = lines.FindIndex(l => l.StartsWith("STACK_TEXT:", StringComparison.Ordinal));
        var stack = stackStart < 0
            ? []
            : lines.Skip(stackStart + 1).TakeWhile(l => l.Trim().Length > 0).Select(l => l.Trim()).ToList();

        // IMAGE_NAME wins over MODULE_NAME. HangSummary repeats the bucket only when it contains
        // "HANG" in any case. Warnings are lines containing "WARNING:", stripped of surrounding
        // asterisks and spaces and de-duplicated in first-seen order.
        return new DumpAnalysisResult
        {
            Dump = dump,
            BugCheckCode = Field("BUGCHECK_CODE"),
            FaultingModule = Field("IMAGE_NAME") ?? Field("MODULE_NAME"),
            ProbablyCausedBy = CausedByRegex().Match(transcript) is { Success: true } caused ? caused.Groups["who"].Value : null,
            ExceptionCode = exceptionCode,
            ExceptionName = exceptionName,
            ProcessName = Field("PROCESS_NAME"),
            FaultingThreadId = Field("FAULTING_THREAD"),
            SymbolName = Field("SYMBOL_NAME"),
            FailureBucketId = bucket,
            StackFrames = stack,
            HangSummary = bucket is not null && bucket.Contains("HANG", StringComparison.OrdinalIgnoreCase) ? bucket : null,
            RawAnalyzeText = transcript,
            Warnings = lines.Where(l => l.Contains("WARNING:", StringComparison.Ordinal)).Select(l => l.Trim('*', ' ')).Distinct().ToList(),
        };
    }

    /// <summary>
    /// The key must start a line and have at least two characters, uppercase letters, digits or
    /// underscores. "PROCESS_NAME:  app.exe" gives the key PROCESS_NAME and the value "app.exe".
    /// </summary>
    [GeneratedRegex(@"^(?<key>[A-Z][A-Z0-9_]+):[ \t]*(?<value>.*)$", RegexOptions.Multiline | RegexOptions.CultureInvariant)]
    private static partial Regex FieldRegex();

    /// <summary>
    /// Only the first 0x-prefixed hex run in the value is taken.
    /// </summary>
    [GeneratedRegex(@"0x[0-9A-Fa-f]+", RegexOptions.CultureInvariant)]
    private static partial Regex HexRegex();

    /// <summary>
    /// Only the first non-space run after the colon is kept: "Probably caused by : mod.sys (
    /// mod!f+0x10 )" gives "mod.sys".
    /// </summary>
    [GeneratedRegex(@"^Probably caused by\s*:\s*(?<who>\S+)", RegexOptions.Multiline | RegexOptions.CultureInvariant)]
    private static partial Regex CausedByRegex();
}
