/*
 * Runs the self-test phases that exercise storage, parsing, session loading, template mining,
 * timezone inference and the bundled native libraries. Each phase reports success by returning a
 * short detail string and failure by throwing, most often an InvalidOperationException that says
 * what was expected. Phases that read a sample file return SkipResult when the file is absent.
 * Settings and credential checks work on a fresh temporary directory or a GUID-named slot and
 * remove it in a finally block. The two parser phases share CountParsedAsync, and the session and
 * mining phases each load the sample into their own new SessionManager.
 */
using System.Globalization;
using Garneno.Core.Models;
using Garneno.Core.Parsing;
using Garneno.Core.Sessions;
using Garneno.Storage.Credentials;
using Garneno.Storage.Settings;
using Garneno.Storage.Tiers;
using Garneno.Time;

namespace Garneno.App;

/// <summary>
/// The <c>--selftest</c> phases whose checks no other part of the harness holds: settings and
/// credential round-trips, the parsers, the session pipeline, template mining and timezone
/// inference on the syslog sample. A missing sample is a skip.
/// </summary>
public static partial class SelfTest
{
    private static async Task<string> TestSettingsRoundtripAsync()
    {
        // A new temporary directory per run keeps the check away from the user's real settings
        // file; the finally block deletes it recursively whether the check passes or throws.
        var dir = Directory.CreateTempSubdirectory("garneno-selftest-settings-").FullName;
        try
        {
            var store = new JsonFileSettingsStore(Path.Combine(dir, "settings.json"));
            // The GUID in format "N" (32 hex digits, no dashes) makes the value unique to this
            // run, so a matching reload can only come from this save.
            var marker = "selftest-" + Guid.NewGuid().ToString("N");
            // Loading first and copying with 'with' keeps every other setting at its loaded value
            // and changes only LlmModel.
            var saved = (await store.LoadAsync().ConfigureAwait(false)) with { LlmModel = marker };
            await store.SaveAsync(saved).ConfigureAwait(false);
            // A second store on the same path has no in-memory state from the first, so the
            // comparison proves the value came back from the file.
            var reloaded = await new JsonFileSettingsStore(store.FilePath).LoadAsync().ConfigureAwait(false);
            if (!string.Equals(reloaded.LlmModel, marker, StringComparison.Ordinal))
                throw new InvalidOperationException($"Saved LlmModel '{marker}' reloaded as '{reloaded.LlmModel}'.");
            // The file length is read here, before the finally block removes the directory.
            return string.Create(CultureInfo.InvariantCulture, $"saved and reloaded {new FileInfo(store.FilePath).Length} bytes; value survived");
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }

    private static async Task<string> TestCredentialStoreAsync()
    {
        // The credential calls below are synchronous; awaiting a completed task only gives the
        // method its async shape.
        await Task.CompletedTask.ConfigureAwait(false);
        // This is the platform's real credential backend, which is why the slot name is random and
        // the slot is deleted afterwards.
        var store = CredentialStoreFactory.Create();
        var name = "selftest-" + Guid.NewGuid().ToString("N");
        var secret = Guid.NewGuid().ToString("N");
        try
        {
            store.SetSecret(name, secret);
            if (!string.Equals(store.GetSecret(name), secret, StringComparison.Ordinal))
                throw new InvalidOperationException($"{store.BackendName}: the stored secret did not read back.");
        }
        finally
        {
            // Deleting in finally removes the slot even when the read-back check throws.
            store.DeleteSecret(name);
        }
        // Reached only when set and read-back passed; any non-null read here means the delete did
        // not take effect.
        if (store.GetSecret(name) is not null)
            throw new InvalidOperationException($"{store.BackendName}: the secret survived its deletion.");
        return $"{store.BackendName}: set, read back and deleted";
    }

    private static Task<string> TestPlainTextParserAsync(string sample) => CountParsedAsync(new PlainTextParser(), sample);

    private static Task<string> TestSyslogParserAsync(string sample) => CountParsedAsync(new SyslogParser(), sample);

    /// <summary>
    /// Streams every parsed line under a throwaway session id. Zero lines is a failure, while lines
    /// without a timestamp only lower the second count: 100 lines with 80 stamped gives "100 lines,
    /// 80 with timestamps".
    /// </summary>
    private static async Task<string> CountParsedAsync(ILogParser parser, string sample)
    {
        // A missing sample is reported as a skip, not a failure.
        if (!File.Exists(sample)) return SkipResult("Sample not found: " + sample);
        int total = 0, stamped = 0;
        await foreach (var line in parser.ParseAsync(sample, Guid.NewGuid()).ConfigureAwait(false))
        {
            total++;
            if (line.TimestampUtc is not null) stamped++;
        }
        if (total == 0) throw new InvalidOperationException($"{parser.GetType().Name} parsed no line of {Path.GetFileName(sample)}.");
        return string.Create(CultureInfo.InvariantCulture, $"{total} lines, {stamped} with timestamps");
    }

    private static async Task<string> TestSessionManagerPipelineAsync(string sample)
    {
        if (!File.Exists(sample)) return SkipResult("Sample not found: " + sample);
        var sessions = new SessionManager();
        var ctx = await sessions.LoadFileAsync(sample).ConfigureAwait(false);
        // One file was loaded, so exactly one source is expected; zero lines or any other source
        // count fails the phase.
        if (sessions.Lines.Count == 0 || ctx.Sources.Count != 1)
            throw new InvalidOperationException($"Load gave {sessions.Lines.Count} lines from {ctx.Sources.Count} source(s).");
        return string.Create(CultureInfo.InvariantCulture,
            $"{sessions.Lines.Count} lines, format={ctx.Sources[0].Format}, templates={ctx.Templates.Count}, entities={ctx.Entities.Count}, timeline buckets={ctx.Timeline.Count}");
    }

    private static async Task<string> TestDrainMinerAsync(string sample)
    {
        if (!File.Exists(sample)) return SkipResult("Sample not found: " + sample);
        var sessions = new SessionManager();
        var ctx = await sessions.LoadFileAsync(sample).ConfigureAwait(false);
        // Mining counts as working once at least one template comes out of the load.
        if (ctx.Templates.Count == 0)
            throw new InvalidOperationException($"No template mined from {sessions.Lines.Count} lines.");
        return string.Create(CultureInfo.InvariantCulture, $"{ctx.Templates.Count} templates from {sessions.Lines.Count} lines");
    }

    private static async Task<string> TestTimezoneInferenceAsync(string sample)
    {
        if (!File.Exists(sample)) return SkipResult("Sample not found: " + sample);
        // File.ReadLines is lazy, so Take(50) stops reading after the first 50 lines instead of
        // loading the whole sample.
        var lines = File.ReadLines(sample).Take(50).ToList();
        var zone = new TimezoneService().Infer(sample, lines);
        await Task.CompletedTask.ConfigureAwait(false);
        // Only a missing effective zone fails; confidence and reason are reported as they come.
        if (zone.Effective is null)
            throw new InvalidOperationException("Inference gave no effective timezone.");
        return $"effective={zone.Effective.Id}, confidence={zone.Confidence}, reason={zone.InferenceReason}";
    }

    private static async Task<string> TestDuckDbRoundTripAsync()
    {
        // Fails with a message naming the native library before any store or data is built.
        if (!IndexedSessionStore.IsNativeLibraryAvailable())
            throw new InvalidOperationException("The DuckDB native library is not loadable; the indexed tier is unavailable.");
        var sessionId = Guid.NewGuid();
        var marker = "selftest" + Guid.NewGuid().ToString("N");
        var now = DateTimeOffset.UtcNow;
        // Line numbers run 1 to 3 with timestamps now+1s to now+3s, inside the source's declared
        // range of now to now+3s.
        var lines = Enumerable.Range(1, 3)
            .Select(i => new LogLine(new LineRef(sessionId, i), i == 2 ? "line two " + marker : "line " + i, now.AddSeconds(i), null))
            .ToList();
        var utc = new SourceTimezone(TimeZoneInfo.Utc, null, null, TimeZoneInfo.Utc, TimezoneConfidence.High, "selftest");
        var source = new LogSource(sessionId, "selftest://duckdb", "selftest", "plain", 64, lines.Count, utc, now, now.AddSeconds(3));
        // await using disposes the store when the method leaves, including when the hit check
        // throws.
        await using var store = await IndexedSessionStore.CreateAsync(sessionId, [source], lines, [], []).ConfigureAwait(false);
        var hits = await store.SearchAsync(marker, false, CancellationToken.None).ConfigureAwait(false);
        if (hits.Count != 1 || hits[0].LineNumber != 2)
            throw new InvalidOperationException($"Search for the marker gave {hits.Count} hit(s), expected line 2 alone.");
        return "3 lines written to DuckDB, marker found on line 2";
    }

    private static async Task<string> TestNativeLibrariesAsync()
    {
        // Each bundled native library is loaded by using it once.
        await using (var duck = new DuckDB.NET.Data.DuckDBConnection("DataSource=:memory:"))
        {
            // Opening the connection is what makes the provider load its native library; the
            // in-memory data source leaves no file behind.
            await duck.OpenAsync().ConfigureAwait(false);
        }
        await using (var sqlite = new Microsoft.Data.Sqlite.SqliteConnection("Data Source=:memory:"))
        {
            await sqlite.OpenAsync().ConfigureAwait(false);
        }
        // Allocating a 1×1 bitmap and writing one pixel runs Skia's native code.
        using (var bitmap = new SkiaSharp.SKBitmap(1, 1))
        {
            bitmap.SetPixel(0, 0, SkiaSharp.SKColors.Red);
        }
        return "DuckDB, SQLite and Skia loaded";
    }
}
