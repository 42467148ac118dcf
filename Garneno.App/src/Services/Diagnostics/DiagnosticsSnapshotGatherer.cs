/*
 * Builds one diagnostics bundle request per GatherAsync call. Settings load first. The session id
 * comes from the audit log's current session file. The audit mirror is copied once, and that one
 * copy feeds both the listed entries and the routing counts. The newest crash log and the playbook
 * cache metadata are then read from disk in turn. Disk failures in those two reads shrink their
 * section and are logged when a logger exists, instead of failing the gather; cancellation and
 * settings-store failures propagate to the caller. The settings map and the routing counter are
 * static and depend only on their arguments.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Garneno.App.Diagnostics;
using Garneno.Core.Analysis;
using Garneno.Core.Audit;
using Garneno.Core.Diagnostics;
using Garneno.Export.Diagnostics;
using Garneno.Storage.Settings;
using Microsoft.Extensions.Logging;

namespace Garneno.App.Services.Diagnostics;

/// <summary>
/// The only app-side component that reads the LIVE state (the
/// <see cref="IAuditLog"/> mirror, the settings store, logs/ from disk)
/// and assembles a complete <see cref="DiagnosticsBundleRequest"/>.
/// Every consumer wiring triggers this gatherer (§5 ONE GATHER RULE).
///
/// UNREDACTED by design: no <see cref="ChatPasteRedactor"/> /
/// <see cref="DumpPromptLimiter"/> call. The bundle's zipper redaction
/// pass is the enforcement, over every payload shape (§4.2).
///
/// Settings mapping is explicit (§6.4): only the named fields below go
/// in; the settings file is never included.
/// </summary>
public sealed partial class DiagnosticsSnapshotGatherer
{
    private readonly ISettingsStore _settingsStore;
    private readonly DiagnosticsPathsConfig _paths;
    /// <summary>
    /// Optional: every log call below checks it for null first, so the gatherer works without
    /// logging.
    /// </summary>
    private readonly ILogger<DiagnosticsSnapshotGatherer>? _logger;

    public DiagnosticsSnapshotGatherer(
        IAuditLog auditLog,
        ISettingsStore settingsStore,
        DiagnosticsPathsConfig paths,
        ILogger<DiagnosticsSnapshotGatherer>? logger = null)
    {
        ArgumentNullException.ThrowIfNull(auditLog);
        ArgumentNullException.ThrowIfNull(settingsStore);
        ArgumentNullException.ThrowIfNull(paths);
        AuditLog = auditLog;
        _settingsStore = settingsStore;
        _paths = paths;
        _logger = logger;
    }

    /// <summary>
    /// The instance given to the constructor, read for both the current session file path and the
    /// mirror entries.
    /// </summary>
    internal IAuditLog AuditLog { get; }

    public async Task<DiagnosticsBundleRequest> GatherAsync(
        DiagnosticsBundleTier tier,
        bool loadInFlight,
        bool includeChatTranscript = false,
        IReadOnlyList<string>? chatTranscriptLines = null,
        bool includeFindings = false,
        IReadOnlyList<DiagnosticsFindingText>? findings = null,
        CancellationToken cancellationToken = default)
    {
        // Unlike the disk reads below, this load has no catch, so a store failure or cancellation
        // fails the whole gather.
        AppSettings settings = await _settingsStore
            .LoadAsync(cancellationToken)
            .ConfigureAwait(false);

        // SessionId = the current session JSON's base filename (which
        // is the session id, session-persistence-v1 D2); "nosession"
        // when there isn't one. No separate string threaded through
        // RequestBuilder (spec D1).
        string? sessionFile = AuditLog.CurrentSessionFilePath;
        // GetFileNameWithoutExtension drops the directory and only the last extension, e.g.
        // "sessions/abc123.json" gives "abc123" and "a.b.json" gives "a.b".
        string sessionId = sessionFile is null
            ? "nosession"
            : Path.GetFileNameWithoutExtension(sessionFile);

        // Taken once and reused for RoutingOutcomeCounts, so the counts always describe exactly
        // the entries placed in the bundle.
        IReadOnlyList<AuditEntry> auditMirror = SnapshotMirror();

        // Arguments are evaluated left to right, so the crash read finishes before the playbook
        // read starts; they do not run in parallel.
        return new DiagnosticsBundleRequest(
            SessionId: sessionId,
            AppVersion: AppVersionInfo.Display,
            Workspace: "Garneno for Veeam",
            Tier: tier,
            SessionPersistenceEnabled: true,   // §6.4 hardcoded constant
            LoadInFlight: loadInFlight,
            Username: Environment.UserName,
            Machine: Environment.MachineName,
            // A live snapshot can't know which of net/A2 failed at
            // startup — Both is the honest degrade (banner.cs pure).
            Banner: DiagnosticBanner.Build(null, null, null, Program.LogFolder),
            SettingsAllowlist: MapSettingsAllowlist(settings),
            CurrentSessionFilePath: sessionFile,
            AuditMirrorEntries: auditMirror,
            CrashLogFiles: await ReadCrashFilesAsync(cancellationToken).ConfigureAwait(false),
            PlaybookMetadata: await ReadPlaybookMetadataAsync(cancellationToken).ConfigureAwait(false),
            IncludeChatTranscript: includeChatTranscript,
            ChatTranscriptLines: chatTranscriptLines,
            IncludeFindings: includeFindings,
            Findings: findings,
            RoutingOutcomeCounts: CountRoutingOutcomes(auditMirror));
    }

    /// <summary>
    /// Spec D3/D10, §6.1: the fixed allowlist of settings
    /// values, as display strings. Explicit per-field mapping — the
    /// settings file itself is never included.
    /// </summary>
#pragma warning disable CA1861 // Bundle-output map literal in a rare gather path, not a hot loop.
    public static IReadOnlyDictionary<string, string> MapSettingsAllowlist(
        AppSettings s)
    {
        // Numbers and bools go through Inv, so output does not depend on the current culture, and
        // the indexer initializer would let a repeated key overwrite instead of throw. The
        // fallback chain is sorted by key and each chain is joined with '>', e.g. {summary: [m1,
        // m2]} becomes "summary=m1>m2". For the cost ceiling, 2.5 stays "2.5" even under a culture
        // that writes "2,5". The four map-shaped settings that do not go through JoinPairs
        // contribute only their counts.
        ArgumentNullException.ThrowIfNull(s);
        return new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["schemaVersion"] = Inv(s.SchemaVersion),
            ["llmModel"] = s.LlmModel,
            ["llmProviderType"] = s.LlmProviderType,
            ["llmBaseUrl"] = s.LlmBaseUrl,
            ["llmReasoningEffort"] = s.LlmReasoningEffort ?? "(off)",
            ["maxOutputTokens"] = Inv(s.MaxOutputTokens),
            ["llmLoadParallelism"] = Inv(s.LlmLoadParallelism),
            ["memoryTier"] = s.MemoryTier,
            ["memoryBudget"] = s.MemoryBudget,
            ["memoryBudgetMode"] = s.MemoryBudgetMode,
            ["memoryBudgetPercent"] = Inv(s.MemoryBudgetPercent),
            ["memoryBudgetAbsoluteGb"] = Inv(s.MemoryBudgetAbsoluteGb),
            ["memoryReserveFloorGib"] = Inv(s.MemoryReserveFloorGib),
            ["theme"] = s.Theme,
            ["displayMode"] = s.DisplayMode.ToString(),
            ["uiZoom"] = Inv(s.UiZoom),
            ["ipv4Action"] = s.Ipv4Action,
            ["ipv6Action"] = s.Ipv6Action,
            ["fqdnAction"] = s.FqdnAction,
            ["apiKeyAction"] = s.ApiKeyAction,
            ["jwtAction"] = s.JwtAction,
            ["connectionStringAction"] = s.ConnectionStringAction,
            ["privateKeyBlockAction"] = s.PrivateKeyBlockAction,
            ["macAddressAction"] = s.MacAddressAction,
            ["urlCredentialsAction"] = s.UrlCredentialsAction,
            ["ibanAction"] = s.IbanAction,
            ["cryptoWalletAction"] = s.CryptoWalletAction,
            ["windowsSidAction"] = s.WindowsSidAction,
            ["usernameAction"] = s.UsernameAction,
            ["logTypeInitialSampleCount"] = Inv(s.LogTypeInitialSampleCount),
            ["logTypeExtendedSampleCount"] = Inv(s.LogTypeExtendedSampleCount),
            ["logTypeConfidenceThreshold"] = Inv(s.LogTypeConfidenceThreshold),
            ["exhaustiveAnalysisEnabled"] = Inv(s.ExhaustiveAnalysisEnabled),
            ["exhaustiveCostCeilingUsd"] = s.ExhaustiveCostCeilingUsd.ToString(CultureInfo.InvariantCulture),
            ["exhaustiveBatchSize"] = Inv(s.ExhaustiveBatchSize),
            ["typeAwareAnalysisEnabled"] = Inv(s.TypeAwareAnalysisEnabled),
            ["playbookConfidenceThreshold"] = Inv(s.PlaybookConfidenceThreshold),
            ["playbookSynthesisEnabled"] = Inv(s.PlaybookSynthesisEnabled),
            ["crossSourceCorrelationGuidanceEnabled"] = Inv(s.CrossSourceCorrelationGuidanceEnabled),
            ["syncedPlaybooksEnabled"] = Inv(s.SyncedPlaybooksEnabled),
            ["osEventMinFindings"] = Inv(s.OsEventMinFindings),
            ["osEventMaxOutputTokens"] = Inv(s.OsEventMaxOutputTokens),
            ["osEventWebSearchEnabledByDefault"] = Inv(s.OsEventWebSearchEnabledByDefault),
            ["osEventMaxWebSearches"] = Inv(s.OsEventMaxWebSearches),
            ["syslogEnabled"] = Inv(s.SyslogEnabled),
            ["syslogUdpPort"] = Inv(s.SyslogUdpPort),
            ["syslogTcpPort"] = Inv(s.SyslogTcpPort),
            ["syslogSpoolEnabled"] = Inv(s.SyslogSpoolEnabled),
            ["syslogSpoolCapMib"] = Inv(s.SyslogSpoolCapMib),
            ["syslogRamCapMib"] = Inv(s.SyslogRamCapMib),
            ["veeamDefaultHostname"] = s.VeeamDefaultHostname,
            ["veeamDefaultWindowIndex"] = Inv(s.VeeamDefaultWindowIndex),
            ["veeamDefaultIncludeServer"] = Inv(s.VeeamDefaultIncludeServer),
            ["veeamDefaultIncludeProxy"] = Inv(s.VeeamDefaultIncludeProxy),
            ["veeamDefaultIncludeRepository"] = Inv(s.VeeamDefaultIncludeRepository),
            ["veeamSshExperimentalEnabled"] = Inv(s.VeeamSshExperimentalEnabled),
            ["defaultExportFormat"] = s.DefaultExportFormat,
            ["bestEffortTextAdmissionCapMib"] = Inv(s.BestEffortTextAdmissionCapMib),
            ["confirmLargeLoads"] = Inv(s.ConfirmLargeLoads),
            ["largeLoadFileCountThreshold"] = Inv(s.LargeLoadFileCountThreshold),
            ["largeLoadTotalBytesThreshold"] = Inv(s.LargeLoadTotalBytesThreshold),
            ["confirmOnExit"] = Inv(s.ConfirmOnExit),
            ["dumpSymbolsUseMicrosoftServer"] = Inv(s.DumpSymbolsUseMicrosoftServer),
            ["dumpSymbolPathCount"] = Inv(s.DumpSymbolPaths.Count),
            ["updateCheckEnabled"] = Inv(s.UpdateCheck.CheckForUpdatesEnabled),
            // Maps: count/keys/display-strings form. CustomHeadersByProvider
            // contributes its count only (§6.4).
            ["purposeModelOverrides"] = JoinPairs(s.PurposeModelOverrides),
            ["purposeReasoningEffortOverrides"] = JoinPairs(s.PurposeReasoningEffortOverrides),
            ["purposeModelFallbackChain"] = string.Join(
                "; ",
                s.PurposeModelFallbackChain
                    .OrderBy(kv => kv.Key, StringComparer.Ordinal)
                    .Select(kv => $"{kv.Key}={string.Join('>', kv.Value)}")),
            ["knobOverrideCount"] = Inv(s.KnobOverridesPerModel.Count),
            ["customHeaderProviderCount"] = Inv(s.CustomHeadersByProvider.Count),
            ["recentProjectCount"] = Inv(s.RecentProjects.Count),
        };
    }
#pragma warning restore CA1861

    /// <summary>
    /// A null format means the type's general format with invariant culture, e.g. a zoom of 1.25
    /// always renders "1.25".
    /// </summary>
    private static string Inv<T>(T value) where T : IFormattable =>
        value.ToString(null, CultureInfo.InvariantCulture);

    /// <summary>
    /// Gives lowercase "true"/"false", where bool.ToString would give "True"/"False".
    /// </summary>
    private static string Inv(bool value) => value ? "true" : "false";

    /// <summary>
    /// Ordinal key sorting makes the text stable across runs, e.g. {b: x, a: y} renders "a=y; b=x";
    /// an empty map renders "".
    /// </summary>
    private static string JoinPairs(IReadOnlyDictionary<string, string> pairs) =>
        string.Join(
            "; ",
            pairs
                .OrderBy(kv => kv.Key, StringComparer.Ordinal)
                .Select(kv => $"{kv.Key}={kv.Value}"));

    /// <summary>
    /// Spec D12: routing outcome-name strings → count, from the
    /// snapshot mirror (the counter's source, built HERE). Entries that
    /// don't decode as routing are skipped inside
    /// <see cref="AuditPayloadCodec.TryDecodeRouting"/>.
    /// </summary>
    public static IReadOnlyDictionary<string, int> CountRoutingOutcomes(
        IReadOnlyList<AuditEntry> entries)
    {
        // Entries that do not decode are skipped, so an empty list or a list with no routing
        // records yields an empty map.
        ArgumentNullException.ThrowIfNull(entries);
        Dictionary<string, int> counts = new(StringComparer.Ordinal);
        foreach (AuditEntry entry in entries)
        {
            PlaybookRoutingRecord? r = AuditPayloadCodec.TryDecodeRouting(entry);
            if (r is not null)
            {
                string key = r.Outcome.ToString();
                // GetValueOrDefault gives 0 for an unseen key, so the first hit stores 1, e.g.
                // outcomes A, B, A give {A: 2, B: 1}, keyed by the outcome's ToString text.
                counts[key] = counts.GetValueOrDefault(key) + 1;
            }
        }
        return counts;
    }

    /// <summary>
    /// Snapshot the mirror by copying it — enumerating a live
    /// ObservableCollection throws on concurrent change.
    /// </summary>
    private IReadOnlyList<AuditEntry> SnapshotMirror()
    {
        // At most two copy attempts; a mutation during both leaves the bundle with no mirror
        // entries and no routing counts.
        for (int attempt = 0; attempt < 2; attempt++)
        {
            try
            {
                // The collection expression enumerates the live collection, which throws
                // InvalidOperationException if it changes mid-copy.
                return [.. AuditLog.Entries];
            }
            catch (InvalidOperationException)
            {
                // Concurrent mutation during the copy — retry once,
                // then give up with an empty snapshot.
                continue;
            }
        }

        return Array.Empty<AuditEntry>();
    }

    private async Task<IReadOnlyList<DiagnosticsFileText>> ReadCrashFilesAsync(CancellationToken cancellationToken)
    {
        // Only the single newest crash log is included; older ones are ignored.
        string? newest = FindNewestCrashLogPath();
        if (newest is null)
        {
            return Array.Empty<DiagnosticsFileText>();
        }

        try
        {
            // Cancellation here is not caught below, so it propagates out of GatherAsync.
            string[] lines = await File.ReadAllLinesAsync(newest, cancellationToken)
                                       .ConfigureAwait(false);
            // Only the file name goes in the bundle, not the full path.
            return [new DiagnosticsFileText(Path.GetFileName(newest), lines)];
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Reached when the file vanished or was locked between selection and reading; the
            // crash section is then empty.
            if (_logger is not null)
            {
                LogCrashReadFailed(_logger, ex);
            }
            return Array.Empty<DiagnosticsFileText>();
        }
    }

    private string? FindNewestCrashLogPath()
    {
        // A null or missing directory means no crash section, without logging.
        if (_paths.CrashLogDirectory is null || !Directory.Exists(_paths.CrashLogDirectory))
        {
            return null;
        }

        try
        {
            var info = new DirectoryInfo(_paths.CrashLogDirectory);
            List<FileInfo> candidates = info.GetFiles(_paths.CrashLogSearchPattern).ToList();

            // The legacy un-timestamped crash log may still sit in
            // the directory on a first-run-after-upgrade — include it.
            string legacy = Path.Combine(_paths.CrashLogDirectory, _paths.LegacyCrashLogFileName);
            // If the legacy name also matches the search pattern it is listed twice, which does
            // not change which file sorts first.
            if (File.Exists(legacy))
            {
                candidates.Add(new FileInfo(legacy));
            }

            // Newest by last write time; with no candidates FirstOrDefault yields null, which the
            // caller treats as no crash log.
            return candidates
                .OrderByDescending(f => f.LastWriteTimeUtc)
                .FirstOrDefault()?.FullName;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            if (_logger is not null)
            {
                LogCrashReadFailed(_logger, ex);
            }
            return null;
        }
    }

    private async Task<IReadOnlyList<DiagnosticsPlaybookMetadata>> ReadPlaybookMetadataAsync(CancellationToken cancellationToken)
    {
        // Directory.Exists returns false for a null path too, so an unset cache directory also
        // gives an empty list.
        if (!Directory.Exists(_paths.PlaybookCacheDirectory))
        {
            return Array.Empty<DiagnosticsPlaybookMetadata>();
        }

        // Each .json file contributes exactly one row: either its parsed metadata or the degraded
        // name-and-size row.
        var result = new List<DiagnosticsPlaybookMetadata>();
        try
        {
            foreach (string file in Directory.EnumerateFiles(_paths.PlaybookCacheDirectory, "*.json"))
            {
                // Checked per file; the outer catch does not handle OperationCanceledException, so
                // cancellation aborts the gather.
                cancellationToken.ThrowIfCancellationRequested();
                // Declared outside the try so the degraded row keeps the real size when the length
                // read succeeded but parsing failed; it stays 0 if reading the length itself
                // threw.
                long size = 0;
                try
                {
                    size = new FileInfo(file).Length;
                    string text = await File.ReadAllTextAsync(file, cancellationToken).ConfigureAwait(false);
                    // A file whose JSON is the literal null deserializes to null, skips the add
                    // and falls through to the degraded row without a warning.
                    var entry = JsonSerializer.Deserialize<SynthesizedPlaybookEntry>(text);
                    if (entry is not null)
                    {
                        result.Add(new DiagnosticsPlaybookMetadata(
                            FileName: Path.GetFileName(file),
                            CacheKey: entry.CacheKey,
                            DetectorLabel: entry.DetectorLabel,
                            SynthesizedUtc: entry.SynthesizedUtc,
                            SynthesisModelId: entry.SynthesisModelId,
                            Negative: entry.Negative,
                            FileSizeBytes: size));
                        // Skips the degraded row below, which is only for files that failed to
                        // read or parse.
                        continue;
                    }
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
                {
                    if (_logger is not null)
                    {
                        LogPlaybookParseFailed(_logger, ex);
                    }
                }

                // Degrade: the directory listing gives at least a row
                // (name + size) when the entry is unparseable.
                result.Add(new DiagnosticsPlaybookMetadata(
                    FileName: Path.GetFileName(file),
                    CacheKey: string.Empty,
                    DetectorLabel: "(unparseable)",
                    SynthesizedUtc: null,
                    SynthesisModelId: string.Empty,
                    Negative: false,
                    FileSizeBytes: size));
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // EnumerateFiles is lazy, so a failure can occur partway through; rows gathered before
            // it are still returned.
            if (_logger is not null)
            {
                LogPlaybookDirFailed(_logger, ex);
            }
        }

        return result;
    }

    // ---------- Logging ----------

    [LoggerMessage(EventId = 1, Level = LogLevel.Warning,
        Message = "Diagnostics gather: crash log unreadable; crash section omitted")]
    private static partial void LogCrashReadFailed(ILogger logger, Exception ex);

    /// <summary>
    /// Logged once per unparseable file, so a cache with many bad entries logs many warnings in one
    /// gather.
    /// </summary>
    [LoggerMessage(EventId = 2, Level = LogLevel.Warning,
        Message = "Diagnostics gather: playbook cache entry unparseable; degraded to file-level metadata")]
    private static partial void LogPlaybookParseFailed(ILogger logger, Exception ex);

    [LoggerMessage(EventId = 3, Level = LogLevel.Warning,
        Message = "Diagnostics gather: playbook cache directory unreadable; playbook section omitted")]
    private static partial void LogPlaybookDirFailed(ILogger logger, Exception ex);
}
