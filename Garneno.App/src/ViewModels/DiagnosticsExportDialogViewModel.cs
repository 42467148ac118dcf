using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Garneno.Export.Diagnostics;

namespace Garneno.App.ViewModels;

/// <summary>
/// Confirmation dialog model for the diagnostics export. <b>Safe-Tier I is the default</b>:
/// verbose content (chat transcript, session findings) sits behind explicit opt-in checkboxes, and
/// the sidecar checkbox carries a standing "never share this file" warning — the sidecar reverses
/// the scrubbing. A plain-text residual-exposure list is shown alongside.
/// </summary>
public sealed partial class DiagnosticsExportDialogViewModel : ObservableObject
{
    public const string SidecarWarning =
        "This file reverses the scrubbing — never share it. It is saved only to Garneno's private audits " +
        "folder, never beside the bundle.";

    public const string ChatTranscriptWarning =
        "The chat transcript can contain log lines you pasted into chat. They will appear tokenized and " +
        "secret-redacted, but message structure is preserved.";

    public const string FindingsWarning =
        "Finding text is model-generated from your logs. Raw log excerpts are never included at any tier.";

    [ObservableProperty]
    private bool _isVerboseTier;

    [ObservableProperty]
    private bool _includeChatTranscript;

    [ObservableProperty]
    private bool _includeFindings;

    [ObservableProperty]
    private bool _writeTokenMapSidecar;

    public DiagnosticsExportDialogViewModel()
    {
        // Built once here, so the summary never changes for the dialog's lifetime. Each exposure
        // becomes a bullet line, e.g. two exposures give "• a" and "• b" on separate lines.
        ResidualExposureSummary = string.Join(
            System.Environment.NewLine,
            DiagnosticsScrubPolicy.ResidualExposures.Select(e => "• " + e));
    }

    public string ResidualExposureSummary { get; }

    /// <summary>The durable tier that will be used at export - maps the UI's verbose toggle onto the enum.</summary>
    public DiagnosticsBundleTier SelectedTier => IsVerboseTier ? DiagnosticsBundleTier.Verbose : DiagnosticsBundleTier.Support;

    public event System.EventHandler<DiagnosticsExportConfirmedEventArgs>? ExportConfirmed;

    public event System.EventHandler? CloseRequested;

    [RelayCommand]
    private void Export()
    {
        // Both opt-ins are ANDed with the verbose flag, so a safe-tier export never carries them
        // even if a checkbox was left set. The sidecar flag is passed through at either tier.
        ExportConfirmed?.Invoke(this, new DiagnosticsExportConfirmedEventArgs(
            SelectedTier,
            IsVerboseTier && IncludeChatTranscript,
            IsVerboseTier && IncludeFindings,
            WriteTokenMapSidecar));
        // Close is raised after ExportConfirmed, so handlers read the confirmed choices before the
        // dialog goes away.
        CloseRequested?.Invoke(this, System.EventArgs.Empty);
    }

    [RelayCommand]
    private void Cancel()
    {
        // Cancel only closes; ExportConfirmed is never raised, so nothing is exported.
        CloseRequested?.Invoke(this, System.EventArgs.Empty);
    }

    /// <summary>
    /// Generated hook that runs whenever IsVerboseTier changes. Only the off transition acts;
    /// turning verbose back on leaves both opt-ins unchecked.
    /// </summary>
    partial void OnIsVerboseTierChanged(bool value)
    {
        // Untoggling verbose clears the verbose opt-ins so we never silently include them.
        if (!value)
        {
            IncludeChatTranscript = false;
            IncludeFindings = false;
        }
    }
}
