/*
 * Bundles the export dialog's choices into one immutable event argument, so a handler receives the
 * bundle tier and three inclusion flags together, each fixed when constructed.
 */
using Garneno.Export.Diagnostics;

namespace Garneno.App.ViewModels;

/// <summary>Carries the user's forward bundle settings from the export modal.</summary>
public sealed class DiagnosticsExportConfirmedEventArgs : System.EventArgs
{
    /// <summary>
    /// Stores each argument unchecked; the get-only properties keep them unchanged after raising.
    /// </summary>
    public DiagnosticsExportConfirmedEventArgs(
        DiagnosticsBundleTier tier,
        bool includeChatTranscript,
        bool includeFindings,
        bool writeTokenMapSidecar)
    {
        Tier = tier;
        IncludeChatTranscript = includeChatTranscript;
        IncludeFindings = includeFindings;
        WriteTokenMapSidecar = writeTokenMapSidecar;
    }

    public DiagnosticsBundleTier Tier { get; }
    public bool IncludeChatTranscript { get; }
    public bool IncludeFindings { get; }
    public bool WriteTokenMapSidecar { get; }
}
