/*
 * Runs one named check with a stopwatch, emits a PASS, SKIP or FAIL line through the callback, and
 * returns a TestResult.
 */
using System.Diagnostics;
using System.Globalization;

namespace Garneno.App;

public static partial class SelfTest
{
    private static async Task<TestResult> RunCheckAsync(Action<string> emit, string name, Func<Task<string>> body)
    {
        var inv = CultureInfo.InvariantCulture;
        emit(string.Create(inv, $"  ► {name}"));
        var sw = Stopwatch.StartNew();
        try
        {
            var detail = await body().ConfigureAwait(false);
            sw.Stop();
            // The 8-character "__SKIP__" prefix marks a skip, so "__SKIP__no network" becomes "no
            // network".
            var skipped = detail.StartsWith("__SKIP__", StringComparison.Ordinal);
            if (skipped) detail = detail.Substring(8);
            emit(skipped
                ? string.Create(inv, $"    [SKIP] {detail}")
                : string.Create(inv, $"    [PASS] {detail} ({sw.ElapsedMilliseconds}ms)"));
            // A skipped check still records success, with its skip flag set.
            return new TestResult(name, true, detail, sw.ElapsedMilliseconds, skipped);
        }
        catch (Exception ex)
        {
            sw.Stop();
            var message = ex.Message;
            emit(string.Create(inv, $"    [FAIL] {message} ({sw.ElapsedMilliseconds}ms)"));
            // The full exception, including its stack trace, is emitted only when not running in
            // CI.
            if (!IsCI)
                emit(string.Create(inv, $"           {ex}"));
            return new TestResult(name, false, message, sw.ElapsedMilliseconds, false);
        }
    }
}
