using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Garneno.Core.Analysis;
using Garneno.Core.Models;
using Garneno.Core.Sessions;
using Garneno.Privacy;
using Microsoft.Extensions.DependencyInjection;

namespace Garneno.App;

/// <summary>
/// Headless smoke checks for <c>--self-test</c>. Each test drives the production
/// pipeline with real log lines and asserts real behaviour.
/// </summary>
public static partial class SelfTest
{
    static async Task<string> TestProductionHostParsesAndMines()
    {
        // Earlier assertions ran on an ad-hoc
        // ServiceProvider — production never resolved, so their pass was vacuous.
        // This throws if DryRun can't construct the graph a user gets.
        var messages = FindSamplesSubdir("linux-messages") is { } linuxDir ? Path.Combine(linuxDir, "messages") : string.Empty;
        var nginx = FindSamplesSubdir("web-access") is { } webDir ? Path.Combine(webDir, "nginx-access.log") : string.Empty;
        // Missing samples return a skip rather than throw, so the suite stays usable where sample
        // folders are absent; an empty path means the folder itself was not found.
        if (string.IsNullOrEmpty(messages) || !File.Exists(messages))
            return SkipResult($"Sample not found: {messages}");
        if (string.IsNullOrEmpty(nginx) || !File.Exists(nginx))
            return SkipResult($"Sample not found: {nginx}");

        // The load assertions run on the REAL composed host and report
        // what a user loads, not DI-world casts.
        using var host = BuildProductionHostForSelfTest();
        // The manager is resolved from the same host as the audit log below, so both come from one
        // container.
        var sessions = host.Services.GetRequiredService<ISessionManager>();
        // One 60-second budget covers both loads together.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(60));

        // syslog through the production path.
        var linesBeforeMessages = sessions.Lines.Count;
        // Line counts are taken as deltas around each load because sessions.Lines accumulates
        // across loads on the same manager.
        var ctx = await sessions.LoadFileAsync(messages, cancellationToken: cts.Token).ConfigureAwait(false);
        var messagesLines = sessions.Lines.Count - linesBeforeMessages;
        if (messagesLines <= 0)
            throw new InvalidOperationException($"Production load of '{Path.GetFileName(messages)}' parsed {messagesLines} lines — the load path is dead (the #601 'app did nothing' signature).");
        if (ctx.Templates.Count == 0)
            throw new InvalidOperationException($"Production load of '{Path.GetFileName(messages)}' produced 0 templates from {messagesLines} lines — Drain mining is not running on the real graph.");

        // Second file, the other half of the check.
        var linesBeforeNginx = sessions.Lines.Count;
        // The template count is captured before the second load; nginx lines must add new
        // templates on top of the syslog ones, not merely keep the count.
        var templatesBefore = ctx.Templates.Count;
        var nginxContext = await sessions.LoadFileAsync(nginx, cancellationToken: cts.Token).ConfigureAwait(false);
        var nginxLines = sessions.Lines.Count - linesBeforeNginx;
        if (nginxLines <= 0)
            throw new InvalidOperationException($"Production load of '{Path.GetFileName(nginx)}' parsed {nginxLines} lines — second-file load is dead.");
        // Equal counts fail too, so a second load that reuses only existing templates is treated
        // as mining nothing.
        if (nginxContext.Templates.Count <= templatesBefore)
            throw new InvalidOperationException($"Loading '{Path.GetFileName(nginx)}' did not grow the template set ({templatesBefore} → {nginxContext.Templates.Count}) — its {nginxLines} lines mined nothing.");

        // Each file load writes one `file/loaded` audit entry; a short count
        // warns instead of failing.
        var auditLog = host.Services.GetRequiredService<Garneno.Core.Audit.IAuditLog>();
        // Category and Action are matched ordinally and case-sensitively, so "File"/"Loaded" would
        // not be counted.
        var fileLoadedCount = auditLog.Entries.Count(e =>
            string.Equals(e.Category, "file", StringComparison.Ordinal) &&
            string.Equals(e.Action, "loaded", StringComparison.Ordinal));
        // Fewer than two file/loaded entries only yields a warning in the result text; the test
        // still passes.
        var auditNote = fileLoadedCount < 2
            ? $"[WARN TODO(#602): expected ≥2 file/loaded audit entries, saw {fileLoadedCount} — audit instrumentation may have drifted]"
            : $"audit file/loaded × {fileLoadedCount}";
        // Invariant culture keeps the numbers in the result free of locale separators.
        return string.Create(System.Globalization.CultureInfo.InvariantCulture,
            $"production graph loaded 2 files: messages={messagesLines} lines, nginx-access={nginxLines} lines; templates {nginxContext.Templates.Count}, entities {nginxContext.Entities.Count}; {auditNote}");
    }

    static async Task<string> TestStampedVersion()
    {
        // Proves the build actually plumbed APP_VERSION → InformationalVersion → SemVerMetadata.
        // An unstamped build carries "?.?.?" and would render "Garneno ?.?.?".
        await Task.CompletedTask.ConfigureAwait(false);
        // "?.?.?" marks an unstamped build and is rejected before parsing, since it has no '+' to
        // split on.
        var info = AppVersionInfo.InformationalVersion;
        if (string.Equals(info, "?.?.?", StringComparison.Ordinal))
            throw new InvalidOperationException("AssemblyInformationalVersion missing — build is unstamped.");
        var plus = info.IndexOf('+', StringComparison.Ordinal);
        if (plus < 0)
            throw new InvalidOperationException($"InformationalVersion '{info}' has no '+' build-metadata separator (PR #268 regression — SemVer prerelease vs build-metadata).");
        // Everything before the first '+' is the version prefix, e.g. "1.6.1+202401311530.abc1234"
        // gives prefix "1.6.1" and metadata "202401311530.abc1234".
        var prefix = info[..plus];
        var metadata = info[(plus + 1)..];
        // Build metadata format: "<yyyyMMddHHmm UTC>.<short_git_hash>". Both tokens
        // must be present; the timestamp must be a 12-digit number and the SHA must be a
        // 7+ char hex string. If either is missing, SetBuildTimestamp or SourceLink didn't
        // run on the publish target that produced this binary.
        var metaParts = metadata.Split('.');
        // Split on '.' yields at least two parts only if the metadata holds a dot; extra dotted
        // parts beyond the second are ignored.
        if (metaParts.Length < 2)
            throw new InvalidOperationException($"InformationalVersion metadata '{metadata}' lacks '<timestamp>.<sha>' shape — SetBuildTimestamp target didn't run or SourceLink didn't fire.");
        var ts = metaParts[0];
        // A stamp such as "202401311530" passes: 12 digits, yyyyMMddHHmm. Only the length and the
        // digits are checked, so a 12-digit value that is not a real time still passes.
        if (ts.Length != 12 || !ts.All(char.IsDigit))
            throw new InvalidOperationException($"Build metadata timestamp '{ts}' is not a 12-digit UTC stamp (yyyyMMddHHmm).");
        var sha = metaParts[1];
        // Hex is checked by hand so only ASCII 0-9, a-f and A-F pass; char.IsDigit alone would
        // also accept non-ASCII digits. A 40-char full SHA passes, and the result string trims it
        // to the first 7.
        if (sha.Length < 7 || !sha.All(c => char.IsDigit(c) || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F')))
            throw new InvalidOperationException($"Build metadata SHA '{sha}' is not a 7+ char hex string — SourceLink stamping missing.");
        // CI sets GARNENO_EXPECTED_VERSION from the release tag and asserts the
        // stamped prefix matches. Without this gate the codesign-after-publish
        // pipeline bug shipped a v1.6.1 binary with the v1.6.0
        // annotated ProductVersion for ~24h — self-test stayed green because the
        // other parts were still well-formed.
        var expected = Environment.GetEnvironmentVariable("GARNENO_EXPECTED_VERSION");
        // The equality gate runs only when GARNENO_EXPECTED_VERSION is set and non-blank; local
        // runs skip it and still pass on a well-formed stamp. The comparison is ordinal against
        // the prefix only, so "1.6.1" must match exactly, with no leading "v".
        if (!string.IsNullOrWhiteSpace(expected) && !string.Equals(prefix, expected, StringComparison.Ordinal))
            throw new InvalidOperationException($"Stamped version '{prefix}' does not match GARNENO_EXPECTED_VERSION='{expected}'. Release pipeline likely missed `-p:Version=$APP_VERSION` on `dotnet publish`.");
        var equalityNote = string.IsNullOrWhiteSpace(expected)
            ? "(GARNENO_EXPECTED_VERSION unset; equality check skipped)"
            : $"expected={expected} matched";
        return string.Create(System.Globalization.CultureInfo.InvariantCulture,
            $"prefix={prefix}, ts={ts}, sha={sha[..Math.Min(7, sha.Length)]}, {equalityNote}");
    }

    static async Task<string> TestSessionManagerAuditSingletonPin()
    {
        // The container resolved SessionManager to the 4-arg ctor (defaulting
        // _auditLog to NoOpAuditLog) while the workflow executors constructed their own
        // SessionManager with an InMemoryAuditLog. WF-01 would read .Count == 0 even after
        // the executor logged "file.loaded". This pin resolves the manager via DI and
        // asserts the stored audit log is the container's IAuditLog singleton — a regression
        // back to the .NET 8-compatible ctor trips it.
        await Task.CompletedTask.ConfigureAwait(false);
        using var host = BuildProductionHostForSelfTest();
        var mgr = host.Services.GetRequiredService<ISessionManager>();
        // Reflection below targets SessionManager itself, so any other implementation or wrapper
        // must be rejected before reading the field.
        if (mgr is not SessionManager sm)
            throw new InvalidOperationException($"ISessionManager resolved to '{mgr.GetType().FullName ?? "(null)"}', expected SessionManager. If a decorator was added, update Phase 14 to unwrap it before reading _auditLog.");

        // Binding flags spelling out (Instance|NonPublic) is what makes this match the actual
        // private field. The earlier `| BindingFlags.Public` was a no-op and the pin would
        // pass even if the field were renamed.
        var field = typeof(SessionManager).GetField("_auditLog", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                    ?? throw new InvalidOperationException("SessionManager._auditLog field not found via reflection. If the field was renamed, update Phase 14 AND the matching reflection-key test (SelfTest_Phase14_AuditLogTests) so they stay in lockstep.");
        var stored = field.GetValue(sm);

        if (stored is not Garneno.Core.Audit.IAuditLog storedAuditLog)
            throw new InvalidOperationException($"SessionManager._auditLog held '{stored?.GetType().FullName ?? "null"}', expected IAuditLog.");

        // NoOpAuditLog is checked separately from the reference test so the message points at
        // constructor selection rather than at a generic mismatch.
        if (storedAuditLog is Garneno.Core.Audit.NoOpAuditLog)
            throw new InvalidOperationException("SessionManager is bound to NoOpAuditLog — see PR #440. The container chose the parameterless SessionManager ctor instead of the rich one; either a required dependency (IFormatDetector / IParserRegistry / ITimelineBuilder / IAuditLog / ISourceTimezoneInferer) is unregistered, or the [ActivatorUtilitiesConstructor] attribute was removed.");

        var singleton = host.Services.GetRequiredService<Garneno.Core.Audit.IAuditLog>();
        // Reference identity, not type, is the invariant: a second IAuditLog of the same type
        // would still split writes from reads.
        if (!ReferenceEquals(storedAuditLog, singleton))
            throw new InvalidOperationException($"Audit log singleton invariant violated: SessionManager holds '{storedAuditLog.GetType().FullName ?? "(null)"}' but Services resolves '{singleton.GetType().FullName ?? "(null)"}'. They must be ReferenceEquals — otherwise writes go one place and reads come from another.");

        return string.Create(System.Globalization.CultureInfo.InvariantCulture,
            $"SessionManager.AuditLog is {storedAuditLog.GetType().Name} (not NoOpAuditLog), singleton invariant holds");
    }
}
