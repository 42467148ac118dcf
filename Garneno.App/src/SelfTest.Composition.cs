/*
 * Runs two self-test checks against the production dependency-injection graph and returns a
 * one-line success summary, or throws InvalidOperationException on the first failed expectation.
 * The composition check runs in three stages. First it pins the resolved IAuditLog singleton
 * against the audit log held by three panel view-models and the chat agent. It then drives a real
 * citation jump into a throwaway audit log and re-reads the JSONL file. Last, it writes an entry
 * holding an IPv4 address through ScrubbingAuditLog and inspects the file text. The resolution
 * check only asks the container for a fixed list of types.
 */
using System.Globalization;
using System.Reflection;
using System.Text.Json;
using Garneno.Agent;
using Garneno.App.ViewModels;
using Garneno.Core.Audit;
using Garneno.Core.Sessions;
using Garneno.Core.Time;
using Garneno.Privacy;
using Microsoft.Extensions.DependencyInjection;

namespace Garneno.App;

public static partial class SelfTest
{
    /// <summary>
    /// Resolves the production composition graph and checks that the panel view-models and the chat
    /// agent share the production <see cref="IAuditLog"/> singleton. It then drives a real citation jump
    /// against a throwaway audit log and reads the JSONL file back. Finally it checks that a hostile IPv4
    /// is scrubbed before it reaches disk.
    /// </summary>
    private static async Task<string> RunProductionCompositionCheckAsync()
    {
        // The host is disposed when this block ends, so the behavioral legs below never touch
        // production services; they build their own AuditLog instances instead.
        using (var host = BuildProductionHostForSelfTest())
        {
            var auditLog = host.Services.GetRequiredService<IAuditLog>();

            // An IAuditLog consumer holding NoOpAuditLog records nothing.
            if (auditLog is NoOpAuditLog)
            {
                throw new InvalidOperationException(
                    "The production IAuditLog resolved to NoOpAuditLog — the diagnostics spine is dead.");
            }

            // Every audit-bearing panel VM and the chat agent hold the SAME singleton.
            if (!ReferenceEquals(host.Services.GetRequiredService<FindingsPanelViewModel>().AuditLogForGuards, auditLog))
            {
                throw new InvalidOperationException(
                    "FindingsPanelViewModel holds a different IAuditLog than the production singleton — finding/jumped entries would vanish (#440 class).");
            }

            // Each view-model is resolved separately and compared by reference, not equality, so a
            // second AuditLog instance with identical settings still fails.
            if (!ReferenceEquals(host.Services.GetRequiredService<OsEventLogsWizardViewModel>().AuditLogForGuards, auditLog))
            {
                throw new InvalidOperationException(
                    "OsEventLogsWizardViewModel holds a different IAuditLog than the production singleton — first-pass/scoped entries would vanish (#440 class).");
            }

            if (!ReferenceEquals(host.Services.GetRequiredService<DumpAnalysisDialogViewModel>().AuditLogForGuards, auditLog))
            {
                throw new InvalidOperationException(
                    "DumpAnalysisDialogViewModel holds a different IAuditLog than the production singleton — dump lifecycle entries would vanish (#440 class).");
            }

            var chatAgent = host.Services.GetRequiredService<IChatAgent>();
            // AuditLogForGuards on ChatAgent is non-public, so it is read by reflection on the
            // concrete type; if the resolved IChatAgent were not a ChatAgent, GetValue would throw
            // instead of returning a value.
            var chatAuditProperty = typeof(ChatAgent).GetProperty(
                    "AuditLogForGuards",
                    BindingFlags.Instance | BindingFlags.NonPublic)
                ?? throw new InvalidOperationException("ChatAgent.AuditLogForGuards property not found via reflection. If the member was renamed, update Phase 34 AND DiagnosticsAuditWiringGuardTests so they stay in lockstep.");
            if (!ReferenceEquals(chatAuditProperty.GetValue(chatAgent), auditLog))
            {
                throw new InvalidOperationException(
                    "ChatAgent holds a different IAuditLog than the production singleton — tool/called entries would vanish (#440 class).");
            }
        }

        // Behavioral legs run against throwaway audit logs under a temp root that is removed afterwards.
        string tempRoot = Path.Combine(
            Path.GetTempPath(),
            string.Create(CultureInfo.InvariantCulture, $"garneno-selftest-audit-{Guid.NewGuid():N}"));
        // The two `using var` logs inside this try are disposed when the try block exits, which is
        // before the finally runs the recursive delete.
        try
        {
            // Live leg: a REAL FindingsPanelViewModel emits a finding/jumped entry and the JSONL
            // file on disk parses with the locked wire fields.
            using var liveAuditLog = new AuditLog(null, Path.Combine(tempRoot, "live"), null, null, null, null, null);
            liveAuditLog.BeginSession(Guid.NewGuid());
            // Only the audit log argument is supplied, so the finding/jumped entry lands in the
            // throwaway log rather than the production singleton.
            var diagnostics = new FindingsPanelViewModel(null, liveAuditLog, null, null);
            await diagnostics.JumpToCitationAsync(new CitationBadgeItem("selftest.log", 42)).ConfigureAwait(false);

            // The first entry matching both category and action is taken; ordinal comparison means
            // "Finding" or "JUMPED" would not count.
            var jumped = liveAuditLog.Entries.FirstOrDefault(
                    e => string.Equals(e.Category, "finding", StringComparison.Ordinal)
                         && string.Equals(e.Action, "jumped", StringComparison.Ordinal))
                ?? throw new InvalidOperationException(
                    "JumpToCitationAsync did not emit a finding/jumped entry — the #783 emit site is dead.");
            if (jumped.Payload is null
                || !string.Equals(jumped.Payload.GetValueOrDefault("source"), "selftest.log", StringComparison.Ordinal)
                || !string.Equals(jumped.Payload.GetValueOrDefault("line"), "42", StringComparison.Ordinal))
            {
                throw new InvalidOperationException("finding/jumped payload lost its source/line shape.");
            }

            // The JSONL file must carry the session marker PLUS the entry, and every line must
            // parse with the locked wire contract (ts/cat/act/sub).
            string sessionPath = liveAuditLog.CurrentSessionFilePath
                ?? throw new InvalidOperationException("AuditLog.BeginSession produced no session file path on a writable temp root.");
            string[] jsonlLines = await File.ReadAllLinesAsync(sessionPath).ConfigureAwait(false);
            // Two lines is the floor: one for the session marker written by BeginSession and one
            // for the jump entry.
            if (jsonlLines.Length < 2)
            {
                throw new InvalidOperationException(
                    string.Create(CultureInfo.InvariantCulture, $"Expected ≥2 persisted JSONL lines (session marker + jump), found {jsonlLines.Length}."));
            }

            foreach (string line in jsonlLines)
            {
                // A line that is not valid JSON makes Parse throw, which fails the check just like
                // a missing key would.
                using var doc = JsonDocument.Parse(line);
                foreach (string key in new[] { "ts", "cat", "act", "sub" })
                {
                    if (!doc.RootElement.TryGetProperty(key, out _))
                    {
                        throw new InvalidOperationException(
                            string.Create(CultureInfo.InvariantCulture, $"Persisted audit JSONL line lost required wire field '{key}': {line}"));
                    }
                }
            }

            // Matching the quoted tokens on the same line ties both values to one record, so a
            // file where "finding" and "jumped" appear on different lines does not pass.
            if (!jsonlLines.Any(l => l.Contains("\"finding\"", StringComparison.Ordinal)
                                     && l.Contains("\"jumped\"", StringComparison.Ordinal)))
            {
                throw new InvalidOperationException(
                    "The finding/jumped entry reached the in-memory mirror but never landed in the JSONL file.");
            }

            // Scrub leg: the decorator with the default posture must scrub the write target, so
            // identity tokens from audit payloads never reach the JSONL file.
            using var scrubAuditLog = new AuditLog(null, Path.Combine(tempRoot, "scrub"), null, null, null, null, null);
            scrubAuditLog.BeginSession(Guid.NewGuid());
            // The decorator wraps scrubAuditLog, so the file checked below is the inner log's file
            // and shows what the scrubbing pass actually let through.
            var scrubbed = new ScrubbingAuditLog(
                scrubAuditLog,
                new TokenizationService(),
                TokenizationPolicy.CreateDefault(),
                ScrubbingAuditLog.WideCategories,
                null);
            var scrubbedAt = DateTimeOffset.UtcNow;
            const string scrubCategory = "tool";
            const string scrubAction = "called";
            const string hostileIp = "51.100.7.42";
            // The address is placed in both the subject and the payload detail, so a scrub that
            // covers only one field still leaves the literal in the file and fails the check.
            string scrubSubject = string.Create(CultureInfo.InvariantCulture, $"search_lines host {hostileIp} refused connection");
            var scrubEnv = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["detail"] = string.Create(CultureInfo.InvariantCulture, $"peer={hostileIp}")
            };
            await scrubbed.AppendAsync(new AuditEntry(scrubbedAt, scrubCategory, scrubAction, scrubSubject, scrubEnv)).ConfigureAwait(false);

            string scrubFilePath = scrubAuditLog.CurrentSessionFilePath
                ?? throw new InvalidOperationException("Scrub-leg AuditLog produced no session file path.");
            string scrubFile = await File.ReadAllTextAsync(scrubFilePath).ConfigureAwait(false);
            // The whole file text is searched, not parsed fields, so the literal is caught
            // wherever it survives, including the session marker line.
            if (scrubFile.Contains(hostileIp, StringComparison.Ordinal))
            {
                throw new InvalidOperationException(
                    "Literal identity (the hostile IPv4) survived the ScrubbingAuditLog into the persisted JSONL — trust-boundary regression.");
            }

            // A fiction token is present (not bare redaction), so the tokenizer pass ran.
            if (!scrubFile.Contains("192.0.2.", StringComparison.Ordinal)
                && !scrubFile.Contains("198.51.100.", StringComparison.Ordinal)
                && !scrubFile.Contains("203.0.113.", StringComparison.Ordinal))
            {
                throw new InvalidOperationException(
                    "The scrubbed entry contains no RFC 5737 fiction token — the tokenizer pass did not run (a dropped-content placeholder would hide real scrub failures).");
            }

            // Four seams means the three panel view-models plus the chat agent checked in the
            // first block.
            return string.Create(CultureInfo.InvariantCulture, $"wiring guards OK (4 seams pinned to the production IAuditLog); finding/jumped emitted + {jsonlLines.Length} JSONL lines parsed; hostile IP scrubbed to fiction range on disk");
        }
        finally
        {
            try
            {
                // Recursive delete removes both the live and scrub subfolders;
                // DirectoryNotFoundException derives from IOException, so a root that was never
                // created is also ignored.
                Directory.Delete(tempRoot, true);
            }
            catch (IOException)
            {
            }
        }
    }

    /// <summary>
    /// Assembles the production composition graph and resolves the chat agent, the main window
    /// view-model, every panel view-model and the core services they depend on.
    /// </summary>
    private static async Task<string> RunProductionServiceResolutionCheckAsync()
    {
        // Awaiting a completed task keeps the async signature shared with the other checks while
        // all the work below runs synchronously.
        await Task.CompletedTask.ConfigureAwait(false);

        // Seventeen types are listed here; the count in the returned message comes from the array
        // length, so adding or removing entries keeps it accurate.
        var requiredServices = new[]
        {
            typeof(IChatAgent),
            typeof(MainWindowViewModel),
            typeof(AnalyticsPanelViewModel),
            typeof(FindingsPanelViewModel),
            typeof(ChatPanelViewModel),
            typeof(TimelinePanelViewModel),
            typeof(TemplatePanelViewModel),
            typeof(LogExplorerPanelViewModel),
            typeof(PcapFlowsPanelViewModel),
            typeof(AuditLogPanelViewModel),
            typeof(ActivityPanelViewModel),
            typeof(SyslogMonitorPanelViewModel),
            typeof(FirstRunWizardViewModel),
            typeof(SettingsWindowViewModel),
            typeof(ISessionManager),
            typeof(ITokenizationService),
            typeof(ITimezoneService),
        };

        using (var host = BuildProductionHostForSelfTest())
        {
            foreach (var serviceType in requiredServices)
            {
                // The resolved instance is discarded, because only the throw matters:
                // GetRequiredService throws when a type or one of its constructor dependencies is
                // not registered.
                host.Services.GetRequiredService(serviceType);
            }

            return string.Create(CultureInfo.InvariantCulture, $"Production composition graph resolves {requiredServices.Length} services (IChatAgent + MainWindowViewModel + all panel view-models)");
        }
    }
}
