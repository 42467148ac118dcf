using System;
using System.Collections.Generic;
using System.Linq;
using Garneno.Core.Models;

namespace Garneno.Storage.Settings;

/// <summary>
/// Tier-1 settings persisted to appsettings.json. UI-serializable preferences only;
/// no secrets here. API keys go through ISecretStore (DPAPI per CLAUDE.md locked decisions).
/// JSON housekeeping fields (SchemaVersion) round-trip but don't appear in the Settings UI;
/// see Architecture.md §3.1.
/// </summary>
public sealed record AppSettings(
    int SchemaVersion,
    string LlmModel,
    string MemoryTier,
    string Theme,
    DisplayMode DisplayMode,
    string? CustomTimezone,
    double? WindowWidth,
    double? WindowHeight)
{
    /// <summary>
    /// Reasoning effort applied by <see cref="CreateDefault"/> on fresh installs.
    /// </summary>
    public const string DefaultLlmReasoningEffort = "Max";

    /// <summary>
    /// Stamped into every default instance by CreateDefault and compared in Equals. Raising it
    /// means AppSettingsStore needs a migration step from the previous number.
    /// </summary>
    public const int CurrentSchemaVersion = 26;

    /// <summary>Image attachments + OCR pass on/off.</summary>
    public bool ImageAttachmentsEnabled { get; init; } = true;

    /// <summary>Redaction actions.</summary>
    public string Ipv4Action { get; init; } = "Tokenize";
    /// <summary>
    /// Same vocabulary as Ipv4Action. Ipv6ReportMask falls back to this value when it is "Inherit".
    /// </summary>
    public string Ipv6Action { get; init; } = "Tokenize";
    /// <summary>
    /// FqdnReportMask falls back to this value when it is "Inherit".
    /// </summary>
    public string FqdnAction { get; init; } = "Tokenize";

    /// <summary>
    /// UI scale multiplier. 1.0 = normal,
    /// 2.0 = double size. Applied to MainWindow.RootScale and to
    /// LogViewerWindow. Persisted; loaded at startup before MainWindow renders.
    /// </summary>
    public double UiZoom { get; init; } = 1.0;

    /// <summary>
    /// Values that work as credentials default to "Redact". Identifiers such as addresses and
    /// usernames default to "Tokenize".
    /// </summary>
    public string ApiKeyAction { get; init; } = "Redact";
    public string JwtAction { get; init; } = "Redact";
    public string ConnectionStringAction { get; init; } = "Redact";
    public string PrivateKeyBlockAction { get; init; } = "Redact";
    public string MacAddressAction { get; init; } = "Tokenize";
    public string UrlCredentialsAction { get; init; } = "Redact";
    public string IbanAction { get; init; } = "Tokenize";
    public string CryptoWalletAction { get; init; } = "Tokenize";
    public string WindowsSidAction { get; init; } = "Tokenize";
    public string UsernameAction { get; init; } = "Tokenize";

    /// <summary>
    /// Memory-budget dropdown value. "auto" or one of the labelled
    /// sizes (Small/Medium/Large/Huge). Drives ColumnStoreBuilder's staging-
    /// flush cap instead of the tier's MemoryMiB.
    /// </summary>
    public string MemoryBudget { get; init; } = "auto";

    /// <summary>
    /// Four-mode memory budget: "auto", "percentage", "gb",
    /// "low-memory". The "gb" value replaces "absolute"; existing absolute
    /// values are auto-migrated by the coercion table in AppSettingsStore.
    /// Drives IMemoryBudget -> MemoryBudgetResolver.Resolve at every
    /// consume site.
    /// </summary>
    public string MemoryBudgetMode { get; init; } = "auto";

    /// <summary>Used when Mode = "percentage". Range 50-95 inclusive.</summary>
    public int MemoryBudgetPercent { get; init; } = 70;

    /// <summary>Used when Mode = "gb". Range 1-512 GiB inclusive.</summary>
    public double MemoryBudgetAbsoluteGb { get; init; }

    /// <summary>
    /// OS reserve floor in GiB. v26 raises the global default
    /// from 2 GiB to 4 GiB after user-reported 5-GiB hang on a 16-GiB box.
    /// User-override above the new floor is preserved on updated installs
    /// via the schema 25 -> 26 conditional migration in AppSettingsStore.
    /// </summary>
    public double MemoryReserveFloorGib { get; init; } = 4.0;

    /// <summary>LLM log-type detection sample sizes and acceptance threshold.</summary>
    public int LogTypeInitialSampleCount { get; init; } = 10;
    /// <summary>
    /// The extended sample is ten times the initial sample of 10. Keep it larger than the initial
    /// count.
    /// </summary>
    public int LogTypeExtendedSampleCount { get; init; } = 100;
    /// <summary>
    /// Fraction on a 0 to 1 scale. 0.8 means 80 percent agreement.
    /// </summary>
    public double LogTypeConfidenceThreshold { get; init; } = 0.8;

    /// <summary>Diagnostics buffer profile: Off / Low / Standard / High / Extreme / Auto.</summary>
    public bool DiagnosticsCaptureEnabled { get; init; } = true;
    /// <summary>
    /// Pairs with DiagnosticsCaptureEnabled above. The profile is stored even while capture is off.
    /// </summary>
    public string DiagnosticsBufferProfile { get; init; } = "Auto";

    /// <summary>Session retention: 0, 10, 100, or 1000 sessions to keep on disk.</summary>
    public int AuditRetentionSessions { get; init; } = 10;

    /// <summary>
    /// Operator override: write the log-viewer Library to a
    /// <see cref="System.IO.Path.GetTempPath"/> file instead of the default
    /// <c>MEMORY</c> in-process storage. Off by default. Diagnostics-only;
    /// the production analysis path does not consume the file. Off-suppression
    /// (banner text + connection-string annotation) layers on top.
    /// </summary>
    public bool DiagnosticsTempFileLoggingEnabled { get; init; } = false;

    /// <summary>Default report-export format ("docx" | "pdf").</summary>
    public string DefaultExportFormat { get; init; } = "docx";

    /// <summary>
    /// Product-level identity for memos and reports. Persists
    /// as a nested JSON object under the <c>reportIdentity</c> key; see
    /// <c>ReportIdentitySettings.cs</c> for the field schema and validation.
    /// Defaults to <see cref="ReportIdentitySettings.CreateDefault"/> for
    /// fresh installs and for users upgrading from v22.x.
    /// </summary>
    public ReportIdentitySettings ReportIdentity { get; init; }
        = ReportIdentitySettings.CreateDefault();

    // ---- Settings UI restructure: tab-list AppSettings ---------------

    /// <summary>
    /// Reversible-mode for IPv4 address redaction in support reports modal.
    /// "Inherit" means defer to the global <c>Ipv4Action</c>; any other
    /// value overrides for that type only. Values: "Inherit" | "Redact" |
    /// "Tokenize" | "Mask" | "Remove" | "Block-mask".
    /// </summary>
    public string Ipv4ReportMask { get; init; } = "Inherit";

    /// <summary>Per-type mode override; same vocabulary as Ipv4ReportMask.</summary>
    public string Ipv6ReportMask { get; init; } = "Inherit";

    /// <summary>Per-type mode override; same vocabulary as Ipv4ReportMask.</summary>
    public string FqdnReportMask { get; init; } = "Inherit";

    /// <summary>Per-type report mode for hostname redaction.</summary>
    public string HostnameReportMask { get; init; } = "Inherit";

    /// <summary>Per-type report mode for email redaction.</summary>
    public string EmailReportMask { get; init; } = "Inherit";

    /// <summary>Vendor-tab pref (Veeam). Empty string means "use vendor default".</summary>
    public string VeeamDefaultHostname { get; init; } = string.Empty;

    /// <summary>-1 = latest, -2 = previous-day-end, etc. Default 1 (yesterday).</summary>
    public int VeeamDefaultWindowIndex { get; init; } = 1;

    /// <summary>
    /// The three Veeam include flags are stored independently, and all of them default to on.
    /// </summary>
    public bool VeeamDefaultIncludeServer { get; init; } = true;
    public bool VeeamDefaultIncludeProxy { get; init; } = true;
    /// <summary>
    /// Setting all three to false is not rejected here.
    /// </summary>
    public bool VeeamDefaultIncludeRepository { get; init; } = true;

    /// <summary>
    /// Experimental SSH export gate. When false, non-consultant users see the
    /// SSH path marked DEFERRED / experimental-off. Off by default.
    /// </summary>
    public bool VeeamSshExperimentalEnabled { get; init; } = false;

    /// <summary>
    /// Adaptive extended thinking. When true, foreground
    /// cards (<c>SessionOrchestrator.CallSynthesis</c>, Agentic analysis)
    /// attach a thinking parameter. Budget is chosen by
    /// <c>ThinkingBudget.Choose</c> as a function of synthesis pattern,
    /// investigation mode, and client type. Off by default.
    /// </summary>
    public bool ExtendedThinkingEnabled { get; init; } = false;

    /// <summary>
    /// Reasoning-effort level for models that expose one;
    /// emitted as the foreground request's <c>effort</c> field.
    /// <see cref="CreateDefault"/> sets it to <see cref="DefaultLlmReasoningEffort"/>.
    /// </summary>
    public string LlmReasoningEffort { get; init; }

    /// <summary>
    /// Per-foreground-request <c>max_tokens</c> override.
    /// Default = 4096.
    /// </summary>
    public int MaxOutputTokens { get; init; } = 4096;

    /// <summary>
    /// Global cap on concurrent first-pass and deep-analyze fan-out calls.
    /// Default 4.
    /// </summary>
    public int LlmLoadParallelism { get; init; } = 4;

    /// <summary>
    /// When true (default), prepend the Microsoft public symbol
    /// server (<c>https://msdl.microsoft.com/download/symbols</c>) plus a
    /// local cache (<c>%USERPROFILE%\.garneno\symbol-cache</c>) so
    /// taxonomy-referenced Microsoft drivers resolve cleanly across shipped
    /// machines. Set false for BYO-symbols-only environments.
    /// </summary>
    public bool DumpSymbolsUseMicrosoftServer { get; init; } = true;

    /// <summary>
    /// WinDbg-style symbol search path for dump analysis.
    /// Order = order the paths appear as WinDbg-style
    /// semicolon-delimited segments inside _NT_SYMBOL_PATH. The Microsoft
    /// public server is prepended when DumpSymbolsUseMicrosoftServer is true.
    /// </summary>
    public IReadOnlyList<string> DumpSymbolPaths { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Default search-engine alias for the advisory <c>web_site_search</c>
    /// tool. The <c>custom</c> slot is the user-defined template alias for
    /// BYO-search hosts.
    /// </summary>
    public string WebSearchProvider { get; init; } = "auto";

    /// <summary>
    /// Per-request search-engine URL template backing the <c>custom</c>
    /// provider alias. Must contain exactly one <c>{query}</c> placeholder.
    /// Empty when no custom engine is registered. Validated at write time.
    /// </summary>
    public string WebSearchCustomTemplate { get; init; } = string.Empty;

    /// <summary>
    /// Master switch for the embedded RFC 5424/3164 syslog
    /// receivers. Default OFF.
    /// </summary>
    public bool SyslogEnabled { get; init; } = false;

    /// <summary>UDP listen port. Legacy RFC 3164 standard.</summary>
    public int SyslogUdpPort { get; init; } = 514;

    /// <summary>TCP listen port. Legacy RFC 3164 standard.</summary>
    public int SyslogTcpPort { get; init; } = 514;

    /// <summary>
    /// When <c>true</c>, oversized syslog records (above
    /// <see cref="SyslogRamCapMib"/>) are spilled to a disk-backed
    /// <c>SpooledSyslogSeq</c> channel and re-emitted to the log-viewer
    /// <c>Library</c> as plain text after the session ends. Off = oversized
    /// records are dropped with a counter.
    /// </summary>
    public bool SyslogSpoolEnabled { get; init; } = true;

    /// <summary>
    /// Disk-spool cap in MiB. Combined with
    /// <see cref="SyslogRamCapMib"/>, this is the upper bound for total syslog
    /// retention per session. Default 2048 MiB.
    /// </summary>
    public int SyslogSpoolCapMib { get; init; } = 2048;

    /// <summary>
    /// In-RAM byte cap before <c>SyslogReceiver.Run</c> starts
    /// spilling new records to disk. Default 64 MiB; smaller than the spool
    /// cap so small-payload bursts still sit in fast RAM until the cap is hit.
    /// </summary>
    public int SyslogRamCapMib { get; init; } = 64;

    /// <summary>
    /// Per-advisory-emission minimum on filtered OS-event signal
    /// findings. Default 2.
    /// </summary>
    public int OsEventMinFindings { get; init; } = 2;

    /// <summary>
    /// Per-evidence-pass output-token budget. Default 8192.
    /// </summary>
    public int OsEventMaxOutputTokens { get; init; } = 8192;

    /// <summary>
    /// Master gate for the <c>web_advisory_search</c> custom tool
    /// in the OSEVENTS investigation chat. Distinct from the existing
    /// <see cref="ChatWebSearchEnabled"/> chat-tool gate: the advisory tool can
    /// be disabled without disabling general chat web search (or vice
    /// versa). Default false.
    /// </summary>
    public bool OsEventWebSearchEnabledByDefault { get; init; } = false;

    /// <summary>
    /// Per-advisory-query web-search budget for <c>web_advisory_search</c>.
    /// Default 5 (matches the foreground investigation chat per-turn cap).
    /// </summary>
    public int OsEventMaxWebSearches { get; init; } = 5;

    /// <summary>
    /// Master toggle for the investigation chat sub-pane's
    /// web_search tool. When false the request is sent without the tool and
    /// Claude works without lookups.
    ///
    /// Default is OFF.
    /// </summary>
    public bool ChatWebSearchEnabled { get; init; } = false;

    /// <summary>
    /// Per-turn cap on web lookups the chat can make. Server-side
    /// enforcement via Anthropic's <c>max_uses</c> on the web_search tool.
    /// Default 5.
    /// </summary>
    public int ChatMaxWebSearches { get; init; } = 5;

    /// <summary>
    /// When true, MainWindow analyzes immediately after attaching
    /// and showing the session-ready card instead of waiting for a separate
    /// "Analyze now" click.
    /// </summary>
    public bool AnalyzeImmediatelyOnLoad { get; init; } = false;

    /// <summary>
    /// EXHANG session recovery. Every completed or user-stopped analysis writes
    /// a local JSONL transcript, and Log / Clear restores the newest session
    /// when opening recovery points.
    /// </summary>
    public bool SessionRecoveryEnabled { get; init; } = true;

    /// <summary>
    /// Number of newest JSONL sessions retained by the EXHANG recovery prompt.
    /// </summary>
    public int SessionRecoveryKeepCount { get; init; } = 5;

    /// <summary>
    /// Exhaustive-analysis toggle. Off by default — the v24
    /// focused-sample pass is the standard analysis path. When
    /// explicitly opted in, the session orchestrator runs the deterministic
    /// signal-tier scan over EVERY table/log at MEDIUM+ depth and fans out an
    /// LLM card per batch of findings for full coverage. Pairs with cost
    /// confirmation when the run would exceed <see cref="ExhaustiveCostCeilingUsd"/>.
    /// </summary>
    public bool ExhaustiveAnalysisEnabled { get; init; } = false;

    /// <summary>
    /// Estimated-cost ceiling that triggers the explicit
    /// confirm-cost dialog when Exhaustive analysis runs against API-tier
    /// pricing. Default $5.00.
    /// </summary>
    public decimal ExhaustiveCostCeilingUsd { get; init; } = 5.00m;

    /// <summary>
    /// Findings per LLM card on the exhaustive path. Default
    /// 75: big enough that the per-batch fixed costs (system
    /// prompt, prompt-cache prefix hits) amortise well, small enough that a
    /// transient stream drop loses one bounded batch instead of the whole
    /// scan.
    /// </summary>
    public int ExhaustiveBatchSize { get; init; } = 75;

    /// <summary>
    /// Master flag for the type-aware analysis stack
    /// ((V1+V2+V3) Adaptive Interpreter). True = InvestigationChatSession
    /// runs the dedup pass, resolves the per-type taxonomy, and emits the
    /// hybrid coverage ring + DUMP TROUBLESHOOT trigger. False = v21-style
    /// per-file cards via SessionOrchestrator.should_use_v21_path.
    ///
    /// Distinct from <see cref="ExhaustiveAnalysisEnabled"/> (depth
    /// knob): exhaustive controls HOW MANY LLM cards; this flag controls
    /// WHETHER v24a content stacks on the investigation chat at all.
    /// Default true.
    /// </summary>
    public bool TypeAwareAnalysisEnabled { get; init; } = true;

    /// <summary>
    /// When true, the deterministic <c>Cr1LogTypeDedup</c> pass
    /// runs before the LLM detector fan-out and dedupes sibling logs that
    /// share (filename pattern + parse-output column-set hash). Default true.
    /// </summary>
    public bool LogTypeDetectionDedupeEnabled { get; init; } = true;

    /// <summary>
    /// Confidence threshold the LogTypeDetector tallies
    /// per-(source_type, sub_type) against to decide whether a Codex playbook
    /// seed proposal is ready. Default 0.80.
    /// </summary>
    public double PlaybookConfidenceThreshold { get; init; } = 0.80;

    /// <summary>Playbook synthesis on/off. Default on.</summary>
    public bool PlaybookSynthesisEnabled { get; init; } = true;

    /// <summary>
    /// When true, the foreground synthesis pass is instructed to
    /// emit per-source analysis for Dump-kind and SCOM-kind cards on top of
    /// the legacy Dump Triage / SCOM Bundle per-aggregator cards. Default ON.
    /// </summary>
    public bool CrossSourceCorrelationGuidanceEnabled { get; init; } = true;

    /// <summary>
    /// Master flag for Codex-proposed playbook seeds. When true,
    /// the loader reads each <c>.json</c> file under
    /// <c>%USERPROFILE%\.garneno\synced-playbooks\</c>, validates against
    /// <c>playbook-proposal@1</c>, and emits a session_guidance_build
    /// Interpretation row carrying the proposal. When false (the default),
    /// the directory is skipped and any seed files placed there are ignored.
    /// </summary>
    public bool SyncedPlaybooksEnabled { get; init; } = false;

    /// <summary>
    /// LLM provider connection type literal value.
    /// <c>"Anthropic"</c> = default (existing direct-Anthropic path);
    /// <c>"Openai"</c> = BYO OpenAI-compatible endpoint.
    /// </summary>
    public string LlmProviderType { get; init; } = "Anthropic";

    /// <summary>
    /// Base URL for BYO OpenAI-compatible connections.
    /// Empty for the default Anthropic connection.
    /// </summary>
    public string LlmBaseUrl { get; init; } = "";

    /// <summary>
    /// Per-purpose model override map, keyed by
    /// <c>LlmPurpose.ToString()</c>. Empty = no override (Garneno uses the
    /// global <see cref="LlmModel"/> for every purpose). Backed by
    /// <c>PurposeModelOverridesCodec</c> in Storage.Estimation.
    /// </summary>
    public IReadOnlyDictionary<string, string> PurposeModelOverrides { get; init; }
        = new Dictionary<string, string>(StringComparer.Ordinal);

    /// <summary>
    /// Per-purpose Extended Thinking budget override, keyed by
    /// <c>LlmPurpose.ToString()</c>. Empty = resolver picks per purpose.
    /// </summary>
    public IReadOnlyDictionary<string, int> PurposeThinkingBudgetOverrides { get; init; }
        = new Dictionary<string, int>(StringComparer.Ordinal);

    /// <summary>
    /// Per-purpose <c>effort</c> knob override. Empty = no override.
    /// </summary>
    public IReadOnlyDictionary<string, string> PurposeReasoningEffortOverrides { get; init; }
        = new Dictionary<string, string>(StringComparer.Ordinal);

    /// <summary>
    /// Per-purpose cheaper-first model fallback chain.
    /// Purpose key (string form of <c>LlmPurpose</c>).
    /// Each list is an ordered preference: index 0 is tried first; the
    /// resolver walks down the chain when a quota / unavailability error
    /// fires. Empty or absent purpose entries mean "use the global model
    /// with no fallback". Backed by
    /// <c>PurposeModelFallbackChainCodec</c> in Storage.Estimation.
    /// </summary>
    public IReadOnlyDictionary<string, IReadOnlyList<string>> PurposeModelFallbackChain { get; init; }
        = new Dictionary<string, IReadOnlyList<string>>(StringComparer.Ordinal)
        {
            // Default chains.
            ["FirstPassAnalysis"] = new[] { "claude-opus-5", "claude-sonnet-5" },
            ["ChatAgent"] = new[] { "claude-opus-5", "claude-sonnet-5", "claude-haiku-4-5-20251001" },
            ["LogTypeDetection"] = new[] { "claude-haiku-4-5-20251001", "claude-sonnet-5" },
            ["TaglineGeneration"] = new[] { "claude-haiku-4-5-20251001" },
            ["ExhaustiveAnalysisBatch"] = new[] { "claude-sonnet-5", "claude-haiku-4-5-20251001" },
            ["DumpTroubleshoot"] = new[] { "claude-opus-5", "claude-sonnet-5" },
            ["ReportSynthesis"] = new[] { "claude-opus-5", "claude-sonnet-5" },
        };

    /// <summary>
    /// Per-model advanced knob overrides, keyed by model slug
    /// (<c>ModelInfo.Value</c>). The Settings UI's collapsed "Advanced
    /// per-model knobs" GroupBox lets the user override the resolver's
    /// cataloged declaration per slug. Sparse: only explicitly set entries
    /// appear; absent entries fall through to the resolver.
    /// </summary>
    public IReadOnlyDictionary<string, KnobOverrides> KnobOverridesPerModel { get; init; }
        = new Dictionary<string, KnobOverrides>(StringComparer.Ordinal);

    /// <summary>
    /// Per-provider custom headers for OpenAI-compatible hosts
    /// (Azure AI Foundry, LiteLLM, vLLM, OpenRouter).
    /// Provider-key shape: <c>"azure"</c> / <c>"anthropic-via-litellm"</c> /
    /// <c>"vllm"</c> / <c>"ollama"</c> / <c>"openrouter"</c> / <c>"custom"</c>
    /// Only explicitly saved entries appear.
    ///
    /// Persisted under the nested <c>customFields[name]</c> object via
    /// <c>CustomHeadersByProviderCodec</c>.
    /// </summary>
    public IReadOnlyDictionary<string, IReadOnlyList<CustomHeader>> CustomHeadersByProvider { get; init; }
        = new Dictionary<string, IReadOnlyList<CustomHeader>>(StringComparer.Ordinal);

    /// <summary>
    /// UI state consumed for the <c>Open folder</c>
    /// arrow-split menu. Newest-first, deduped, capped at 10 entries. Each
    /// value is an absolute directory path.
    /// </summary>
    public IReadOnlyList<string> RecentProjects { get; init; } = [];

    /// <summary>
    /// Tracks whether the once-per-install informational toast
    /// about TSF auto-extraction has been seen. The setting name is retained
    /// for v24 settings compatibility.
    /// </summary>
    public bool TsfAutoExtractConfirmed { get; init; } = false;

    /// <summary>
    /// The best-effort admission cap (MiB) for text-shaped unknowns. Default
    /// is 200, persisted under the BestEffortTextAdmissionCapMib key.
    /// </summary>
    public int BestEffortTextAdmissionCapMib { get; init; } = 200;

    /// <summary>
    /// When true, every Add-files entry and folder/archive
    /// expansion that exceeds the thresholds below opens a
    /// confirm porcelain with a file + byte tally. Below threshold the
    /// add proceeds without any prompt. Default ON. Durable preference.
    /// </summary>
    public bool ConfirmLargeLoads { get; init; } = true;

    /// <summary>
    /// File-count threshold that triggers the confirm.
    /// Inclusive — a request for exactly N files fires the prompt.
    /// Defaults to 30 files.
    /// </summary>
    public int LargeLoadFileCountThreshold { get; init; } = 30;

    /// <summary>
    /// Byte threshold that OR-triggers the confirm.
    /// Inclusive. Evaluated against the captured (stat-rehydrated)
    /// estimate. Defaults to 500 MiB (524,288,000 bytes).
    /// </summary>
    public long LargeLoadTotalBytesThreshold { get; init; } = 500L * 1024 * 1024;

    /// <summary>
    /// When true, closing Garneno mid-analysis surfaces a
    /// 3-way confirm porcelain offering to end the session and exit, keep
    /// analysing and exit, or stay open. Default ON. Durable preference;
    /// surfaces in Settings as a "Confirm before exiting if analysis is in
    /// flight" checkbox.
    /// </summary>
    public bool ConfirmOnExit { get; init; } = true;

    /// <summary>
    /// Update-check preferences. Persists under the
    /// nested <c>updateCheck</c> JSON object;
    /// <see cref="UpdateCheckSettings.CreateDefault"/> runs for
    /// fresh installs and pre-v25a upgrade paths.
    /// </summary>
    public UpdateCheckSettings UpdateCheck { get; init; }
        = UpdateCheckSettings.CreateDefault();

    /// <summary>Returns a copy with <paramref name="path"/> at the
    /// head, deduped (case-insensitive on Windows / macOS, ordinal on
    /// Linux), capped at 10 entries. Called by SessionSetupWindow's
    /// "Open folder" handler after a successful Browse so the next
    /// arrow-split menu shows it.</summary>
    public AppSettings WithAddedRecentProject(string path)
    {
        // Blank or whitespace paths throw before the list is touched, so a failed Browse can never
        // push an empty entry to the head of the menu.
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        // Windows and macOS file systems usually treat paths case-insensitively, so "C:\Logs" and
        // "c:\logs" count as the same folder there. Linux keeps them as two entries.
        var comparison = OperatingSystem.IsWindows() || OperatingSystem.IsMacOS()
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;
        // The new path goes in first, so it always ends up at index 0 even when it was already in
        // the list further down.
        var updated = new List<string> { path };
        // Filtering runs before Take(9), so removing the old copy of the path frees its slot. With
        // ten entries A..J and path E, the result is E, A, B, C, D, F, G, H, I, J: ten entries,
        // none dropped. With a new path K, the result is K, A..I and J falls off. Only entries
        // equal to the new path are removed. Any duplicates already stored among the older entries
        // are kept as they are.
        updated.AddRange(RecentProjects.Where(p => !string.Equals(p, path, comparison)).Take(9));
        // The record is immutable, so the caller receives a new instance and must persist it. The
        // list is a fresh List, not the one held by the original record.
        return this with { RecentProjects = updated };
    }

    /// <summary>
    /// Settings-window fresh-install defaults and the wire-format value that
    /// <c>AppSettingsStore</c> emits to <c>appsettings.json</c>.
    /// </summary>
    public static AppSettings CreateDefault()
    {
        // Only the positional members and the reasoning effort are set here. Every other property
        // takes its initializer value, so changing an initializer also changes what a fresh
        // install writes to disk.
        return new AppSettings(
            SchemaVersion: CurrentSchemaVersion,
            LlmModel: "claude-opus-5",
            MemoryTier: "auto",
            Theme: "system",
            DisplayMode: DisplayMode.Light,
            CustomTimezone: null,
            WindowWidth: null,
            WindowHeight: null)
        {
            LlmReasoningEffort = DefaultLlmReasoningEffort,
        };
    }

    // Custom equality to handle the PurposeModelFallbackChain values
    // (IReadOnlyList<string>) which lack structural equality. Compares
    // chains via SequenceEqual so the WithAddedRecentProject
    // copy-with-expression and pure-copy paths treat
    // reference-only-changed-content instances as equal. Other
    // IReadOnlyDictionary<,> values (PurposeModelOverrides etc.) pass
    // through to the default comparer since their values are scalars.
    public bool Equals(AppSettings? other)
    {
        // Under the record pattern, a null peer is never equal. This keeps the member-by-member
        // comparison below from dereferencing null.
        if (other is null)
        {
            return false;
        }
        // Shortcut for the same instance. It skips the long chain of string and collection
        // comparisons.
        if (ReferenceEquals(this, other))
        {
            return true;
        }
        // Every property is listed by hand, so a new property has to be added here and, if it
        // should affect hashing, in GetHashCode too. Otherwise two settings objects that differ
        // only in that property compare as equal. Strings use ordinal comparison, so "Tokenize"
        // and "tokenize" are different values.
        if (SchemaVersion != other.SchemaVersion ||
            !string.Equals(LlmModel, other.LlmModel, StringComparison.Ordinal) ||
            !string.Equals(MemoryTier, other.MemoryTier, StringComparison.Ordinal) ||
            !string.Equals(Theme, other.Theme, StringComparison.Ordinal) ||
            DisplayMode != other.DisplayMode ||
            !string.Equals(CustomTimezone, other.CustomTimezone, StringComparison.Ordinal) ||
            !WindowWidth.Equals(other.WindowWidth) ||
            !WindowHeight.Equals(other.WindowHeight) ||
            !UiZoom.Equals(other.UiZoom) ||
            !string.Equals(Ipv4Action, other.Ipv4Action, StringComparison.Ordinal) ||
            !string.Equals(Ipv6Action, other.Ipv6Action, StringComparison.Ordinal) ||
            !string.Equals(FqdnAction, other.FqdnAction, StringComparison.Ordinal) ||
            !string.Equals(ApiKeyAction, other.ApiKeyAction, StringComparison.Ordinal) ||
            !string.Equals(JwtAction, other.JwtAction, StringComparison.Ordinal) ||
            !string.Equals(ConnectionStringAction, other.ConnectionStringAction, StringComparison.Ordinal) ||
            !string.Equals(PrivateKeyBlockAction, other.PrivateKeyBlockAction, StringComparison.Ordinal) ||
            !string.Equals(MacAddressAction, other.MacAddressAction, StringComparison.Ordinal) ||
            !string.Equals(UrlCredentialsAction, other.UrlCredentialsAction, StringComparison.Ordinal) ||
            !string.Equals(IbanAction, other.IbanAction, StringComparison.Ordinal) ||
            !string.Equals(CryptoWalletAction, other.CryptoWalletAction, StringComparison.Ordinal) ||
            !string.Equals(WindowsSidAction, other.WindowsSidAction, StringComparison.Ordinal) ||
            !string.Equals(UsernameAction, other.UsernameAction, StringComparison.Ordinal) ||
            ImageAttachmentsEnabled != other.ImageAttachmentsEnabled ||
            !string.Equals(MemoryBudget, other.MemoryBudget, StringComparison.Ordinal) ||
            !string.Equals(MemoryBudgetMode, other.MemoryBudgetMode, StringComparison.Ordinal) ||
            LlmLoadParallelism != other.LlmLoadParallelism ||
            MemoryBudgetPercent != other.MemoryBudgetPercent ||
            !MemoryBudgetAbsoluteGb.Equals(other.MemoryBudgetAbsoluteGb) ||
            !MemoryReserveFloorGib.Equals(other.MemoryReserveFloorGib) ||
            LogTypeInitialSampleCount != other.LogTypeInitialSampleCount ||
            LogTypeExtendedSampleCount != other.LogTypeExtendedSampleCount ||
            !LogTypeConfidenceThreshold.Equals(other.LogTypeConfidenceThreshold) ||
            DiagnosticsCaptureEnabled != other.DiagnosticsCaptureEnabled ||
            !string.Equals(DiagnosticsBufferProfile, other.DiagnosticsBufferProfile, StringComparison.Ordinal) ||
            AuditRetentionSessions != other.AuditRetentionSessions ||
            DiagnosticsTempFileLoggingEnabled != other.DiagnosticsTempFileLoggingEnabled ||
            !string.Equals(DefaultExportFormat, other.DefaultExportFormat, StringComparison.Ordinal) ||
            !ReportIdentity.Equals(other.ReportIdentity) ||
            !string.Equals(Ipv4ReportMask, other.Ipv4ReportMask, StringComparison.Ordinal) ||
            !string.Equals(Ipv6ReportMask, other.Ipv6ReportMask, StringComparison.Ordinal) ||
            !string.Equals(FqdnReportMask, other.FqdnReportMask, StringComparison.Ordinal) ||
            !string.Equals(HostnameReportMask, other.HostnameReportMask, StringComparison.Ordinal) ||
            !string.Equals(EmailReportMask, other.EmailReportMask, StringComparison.Ordinal) ||
            !string.Equals(VeeamDefaultHostname, other.VeeamDefaultHostname, StringComparison.Ordinal) ||
            VeeamDefaultWindowIndex != other.VeeamDefaultWindowIndex ||
            VeeamDefaultIncludeServer != other.VeeamDefaultIncludeServer ||
            VeeamDefaultIncludeProxy != other.VeeamDefaultIncludeProxy ||
            VeeamDefaultIncludeRepository != other.VeeamDefaultIncludeRepository ||
            VeeamSshExperimentalEnabled != other.VeeamSshExperimentalEnabled ||
            ExtendedThinkingEnabled != other.ExtendedThinkingEnabled ||
            !string.Equals(LlmReasoningEffort, other.LlmReasoningEffort, StringComparison.Ordinal) ||
            MaxOutputTokens != other.MaxOutputTokens ||
            DumpSymbolsUseMicrosoftServer != other.DumpSymbolsUseMicrosoftServer ||
            !DumpSymbolPaths.SequenceEqual(other.DumpSymbolPaths, StringComparer.Ordinal) ||
            !string.Equals(WebSearchProvider, other.WebSearchProvider, StringComparison.Ordinal) ||
            !string.Equals(WebSearchCustomTemplate, other.WebSearchCustomTemplate, StringComparison.Ordinal) ||
            SyslogEnabled != other.SyslogEnabled ||
            SyslogUdpPort != other.SyslogUdpPort ||
            SyslogTcpPort != other.SyslogTcpPort ||
            SyslogSpoolEnabled != other.SyslogSpoolEnabled ||
            SyslogSpoolCapMib != other.SyslogSpoolCapMib ||
            SyslogRamCapMib != other.SyslogRamCapMib ||
            OsEventMinFindings != other.OsEventMinFindings ||
            OsEventMaxOutputTokens != other.OsEventMaxOutputTokens ||
            OsEventWebSearchEnabledByDefault != other.OsEventWebSearchEnabledByDefault ||
            OsEventMaxWebSearches != other.OsEventMaxWebSearches ||
            ChatWebSearchEnabled != other.ChatWebSearchEnabled ||
            ChatMaxWebSearches != other.ChatMaxWebSearches ||
            AnalyzeImmediatelyOnLoad != other.AnalyzeImmediatelyOnLoad ||
            SessionRecoveryEnabled != other.SessionRecoveryEnabled ||
            SessionRecoveryKeepCount != other.SessionRecoveryKeepCount ||
            ExhaustiveAnalysisEnabled != other.ExhaustiveAnalysisEnabled ||
            ExhaustiveCostCeilingUsd != other.ExhaustiveCostCeilingUsd ||
            ExhaustiveBatchSize != other.ExhaustiveBatchSize ||
            TypeAwareAnalysisEnabled != other.TypeAwareAnalysisEnabled ||
            LogTypeDetectionDedupeEnabled != other.LogTypeDetectionDedupeEnabled ||
            !PlaybookConfidenceThreshold.Equals(other.PlaybookConfidenceThreshold) ||
            PlaybookSynthesisEnabled != other.PlaybookSynthesisEnabled ||
            CrossSourceCorrelationGuidanceEnabled != other.CrossSourceCorrelationGuidanceEnabled ||
            SyncedPlaybooksEnabled != other.SyncedPlaybooksEnabled ||
            !string.Equals(LlmProviderType, other.LlmProviderType, StringComparison.Ordinal) ||
            !string.Equals(LlmBaseUrl, other.LlmBaseUrl, StringComparison.Ordinal) ||
            !DictsEqual(PurposeModelOverrides, other.PurposeModelOverrides) ||
            !DictsEqual(PurposeThinkingBudgetOverrides, other.PurposeThinkingBudgetOverrides) ||
            !DictsEqual(PurposeReasoningEffortOverrides, other.PurposeReasoningEffortOverrides) ||
            !DictOfListsEqual(PurposeModelFallbackChain, other.PurposeModelFallbackChain) ||
            !DictsEqual(KnobOverridesPerModel, other.KnobOverridesPerModel) ||
            CustomHeadersByProvider.Count != other.CustomHeadersByProvider.Count ||
            !CustomHeadersByProvider.All(kv => other.CustomHeadersByProvider.TryGetValue(kv.Key, out var peer) && kv.Value.SequenceEqual(peer)) ||
            TsfAutoExtractConfirmed != other.TsfAutoExtractConfirmed ||
            BestEffortTextAdmissionCapMib != other.BestEffortTextAdmissionCapMib ||
            ConfirmLargeLoads != other.ConfirmLargeLoads ||
            LargeLoadFileCountThreshold != other.LargeLoadFileCountThreshold ||
            LargeLoadTotalBytesThreshold != other.LargeLoadTotalBytesThreshold ||
            ConfirmOnExit != other.ConfirmOnExit ||
            !UpdateCheck.Equals(other.UpdateCheck) ||
            !RecentProjects.SequenceEqual(other.RecentProjects, StringComparer.Ordinal))
        {
            // Any single mismatch is enough to treat the two instances as different settings.
            return false;
        }
        return true;
    }

    /// <summary>
    /// Compares two sparse override maps by content rather than by reference. Two maps built
    /// separately with the same keys and values are equal, and insertion order does not matter.
    /// </summary>
    private static bool DictsEqual<TValue>(
        IReadOnlyDictionary<string, TValue> a,
        IReadOnlyDictionary<string, TValue> b)
    {
        // A count check first means a missing key on either side is caught. The loop below only
        // checks that a's keys exist in b.
        if (a.Count != b.Count)
        {
            return false;
        }
        // Each key is looked up in b, so the result does not depend on the order the dictionaries
        // were filled in.
        foreach (var (k, v) in a)
        {
            // Values use the default comparer for TValue. Scalars and strings therefore compare by
            // value, and any other type compares however its own Equals is defined.
            if (!b.TryGetValue(k, out var peer) || !EqualityComparer<TValue>.Default.Equals(v, peer))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// The fallback chains hold lists, which have no structural equality of their own. Each list is
    /// therefore compared element by element.
    /// </summary>
    private static bool DictOfListsEqual(
        IReadOnlyDictionary<string, IReadOnlyList<string>> a,
        IReadOnlyDictionary<string, IReadOnlyList<string>> b)
    {
        // Equal counts plus every key of a found in b means the two key sets are the same.
        if (a.Count != b.Count)
        {
            return false;
        }
        foreach (var (k, va) in a)
        {
            // Order inside a chain matters because index 0 is tried first. Chains of opus then
            // sonnet and sonnet then opus are not equal.
            if (!b.TryGetValue(k, out var peer) || !va.SequenceEqual(peer, StringComparer.Ordinal))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Hashes a subset of the members compared in Equals. Any member hashed here must be compared
    /// in Equals with the same comparer, so that equal instances always produce equal hashes.
    /// Leaving a member out only makes collisions more likely.
    /// </summary>
    public override int GetHashCode()
    {
        // HashCode combines the values in the order they are added. Reordering these calls changes
        // the hash values but not their consistency with Equals.
        var hash = new HashCode();
        // Uses the same ordinal string comparer as Equals on the matching string members. A
        // case-insensitive comparer here could give equal hashes for unequal instances, which is
        // allowed, but never the reverse.
        hash.Add(SchemaVersion);
        hash.Add(LlmModel, StringComparer.Ordinal);
        hash.Add(MemoryTier, StringComparer.Ordinal);
        hash.Add(Theme, StringComparer.Ordinal);
        hash.Add(DisplayMode);
        hash.Add(CustomTimezone, StringComparer.Ordinal);
        hash.Add(WindowWidth);
        hash.Add(WindowHeight);
        hash.Add(UiZoom);
        hash.Add(LlmReasoningEffort, StringComparer.Ordinal);
        hash.Add(ApiKeyAction, StringComparer.Ordinal);
        hash.Add(JwtAction, StringComparer.Ordinal);
        hash.Add(ConnectionStringAction, StringComparer.Ordinal);
        hash.Add(PrivateKeyBlockAction, StringComparer.Ordinal);
        hash.Add(MacAddressAction, StringComparer.Ordinal);
        hash.Add(UrlCredentialsAction, StringComparer.Ordinal);
        hash.Add(IbanAction, StringComparer.Ordinal);
        hash.Add(CryptoWalletAction, StringComparer.Ordinal);
        hash.Add(WindowsSidAction, StringComparer.Ordinal);
        hash.Add(UsernameAction, StringComparer.Ordinal);
        hash.Add(ImageAttachmentsEnabled);
        hash.Add(DiagnosticsCaptureEnabled);
        hash.Add(DiagnosticsBufferProfile, StringComparer.Ordinal);
        hash.Add(AuditRetentionSessions);
        hash.Add(DiagnosticsTempFileLoggingEnabled);
        hash.Add(DefaultExportFormat, StringComparer.Ordinal);
        hash.Add(ReportIdentity);
        hash.Add(MemoryBudget, StringComparer.Ordinal);
        hash.Add(MemoryBudgetMode, StringComparer.Ordinal);
        hash.Add(LlmLoadParallelism);
        hash.Add(MemoryBudgetPercent);
        hash.Add(MemoryBudgetAbsoluteGb);
        hash.Add(MemoryReserveFloorGib);
        // Only the count of this map is hashed, which is enough to stay consistent with Equals:
        // maps that compare equal always have the same count.
        hash.Add(PurposeReasoningEffortOverrides.Count);
        hash.Add(TsfAutoExtractConfirmed);
        hash.Add(BestEffortTextAdmissionCapMib);
        hash.Add(ConfirmLargeLoads);
        hash.Add(LargeLoadFileCountThreshold);
        hash.Add(LargeLoadTotalBytesThreshold);
        hash.Add(AnalyzeImmediatelyOnLoad);
        hash.Add(SessionRecoveryEnabled);
        hash.Add(SessionRecoveryKeepCount);
        hash.Add(ExhaustiveAnalysisEnabled);
        hash.Add(ExhaustiveCostCeilingUsd);
        hash.Add(ExhaustiveBatchSize);
        hash.Add(TypeAwareAnalysisEnabled);
        hash.Add(LogTypeDetectionDedupeEnabled);
        hash.Add(PlaybookConfidenceThreshold);
        hash.Add(PlaybookSynthesisEnabled);
        hash.Add(CrossSourceCorrelationGuidanceEnabled);
        hash.Add(SyncedPlaybooksEnabled);
        hash.Add(UpdateCheck);
        hash.Add(DumpSymbolsUseMicrosoftServer);
        hash.Add(WebSearchProvider, StringComparer.Ordinal);
        hash.Add(WebSearchCustomTemplate, StringComparer.Ordinal);
        hash.Add(ChatWebSearchEnabled);
        hash.Add(ChatMaxWebSearches);
        // Each path is hashed in sequence, matching the ordered SequenceEqual in Equals. Swapping
        // two symbol paths changes both the hash and the equality result.
        foreach (var p in DumpSymbolPaths)
        {
            hash.Add(p, StringComparer.Ordinal);
        }
        // Recent projects are order-sensitive here as well. Moving a folder to the head through
        // WithAddedRecentProject produces a different hash even when the set of folders is
        // unchanged.
        foreach (var r in RecentProjects)
        {
            hash.Add(r, StringComparer.Ordinal);
        }
        // The value is stable only within one process, so it should not be persisted.
        return hash.ToHashCode();
    }
}
