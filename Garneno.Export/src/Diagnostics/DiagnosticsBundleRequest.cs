using Garneno.Core.Audit;
using Garneno.Privacy;

namespace Garneno.Export.Diagnostics;

/// <summary>
/// Inputs for a single diagnostics bundle build.
/// </summary>
public sealed record DiagnosticsBundleRequest(
    string SessionId,
    string AppVersion,
    string Workspace,
    DiagnosticsBundleTier Tier,
    bool SessionPersistenceEnabled,
    bool LoadInFlight,
    string Username,
    string Machine,
    IReadOnlyList<string> Banner,
    IReadOnlyDictionary<string, string> SettingsAllowlist,
    string? CurrentSessionFilePath,
    IReadOnlyList<AuditEntry>? AuditMirrorEntries,
    IReadOnlyList<DiagnosticsFileText> CrashLogFiles,
    IReadOnlyList<DiagnosticsPlaybookMetadata> PlaybookMetadata,
    bool IncludeChatTranscript = false,
    IReadOnlyList<string>? ChatTranscriptLines = null,
    bool IncludeFindings = false,
    IReadOnlyList<DiagnosticsFindingText>? Findings = null,
    IReadOnlyDictionary<string, int>? RoutingOutcomeCounts = null);

/// <summary>
/// A (relative-name, lines) pair for crash logs and similar text files.
/// </summary>
public sealed record DiagnosticsFileText(string Name, IReadOnlyList<string> Lines);
