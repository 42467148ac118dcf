namespace Garneno.App.Diagnostics;

/// <summary>Where the diagnostics export finds what it bundles: the crash logs (folder, file
/// pattern and the older single-file name), the synthesized-playbook cache and the audit
/// folder.</summary>
public sealed record DiagnosticsPathsConfig(
    string? CrashLogDirectory,
    string CrashLogSearchPattern,
    string LegacyCrashLogFileName,
    string PlaybookCacheDirectory,
    string AuditDirectory);
