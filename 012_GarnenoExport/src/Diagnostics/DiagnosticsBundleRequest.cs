using Garneno.Core.Audit;
using Garneno.Privacy;

namespace Garneno.Export.Diagnostics;

/// <summary>
/// Inputs for a single diagnostics bundle build.
/// </summary>
public sealed record DiagnosticsBundleRequest(
    string SessionId,
    string AppVersion,
    string Edition,
    DiagnosticsBundleTier Tier,
    bool CaptureEnabled,
    bool LoadInFlight,
    string RealUserName,
    string RealMachineName,
    IReadOnlyList<string> EnvironmentLines,
    IReadOnlyDictionary<string, string> SettingsSnapshot,
    string? AuditFilePath,
    IReadOnlyList<AuditEntry>? AuditMirror,
    IReadOnlyList<DiagnosticsFileText> CrashFiles,
    IReadOnlyList<DiagnosticsPlaybookMetadata> Playbooks,
    bool IncludeChatTranscript = false,
    IReadOnlyList<string>? ChatTranscriptLines = null,
    bool IncludeFindings = false,
    IReadOnlyList<DiagnosticsFindingText>? Findings = null,
    IReadOnlyDictionary<string, int>? RoutingOutcomeCounts = null);

/// <summary>
/// A (relative-name, lines) pair for crash logs and similar text files.
/// </summary>
public sealed record DiagnosticsFileText(string Name, IReadOnlyList<string> Lines);
