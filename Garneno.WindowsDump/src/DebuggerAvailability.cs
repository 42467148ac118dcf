namespace Garneno.WindowsDump;

/// <summary>
/// Whether this platform can analyze Windows dumps and where the console debugger is; the install
/// hints are always set so the dialog can show them.
/// </summary>
public sealed record DebuggerAvailability(
    bool IsSupportedPlatform,
    bool IsInstalled,
    string? Location,
    string WinGetCommand,
    string DownloadUrl);
