using CommunityToolkit.Mvvm.ComponentModel;

namespace Garneno.App.ViewModels;

/// <summary>
/// One row in the parser-warnings detail pane view-model — either a
/// header row (which carries the path + a one-line summary) or a
/// file row (which independently echoes that same path so each row
/// is self-describing once list virtualisation has scrolled the
/// header off-screen).
/// </summary>
public sealed partial class WarningDetailRow : ObservableObject
{
    /// <summary>
    /// Every member except CanOpen and OpenDisabledReason is fixed here. Pass a null extractedPath
    /// to make HasExtractedPath false, and sizeBytes 0 to mean the size was not supplied.
    /// </summary>
    public WarningDetailRow(string file, string reason, bool isHeader, string? extractedPath = null, long sizeBytes = 0)
    {
        File = file;
        Reason = reason;
        IsHeader = isHeader;
        ExtractedPath = extractedPath;
        SizeBytes = sizeBytes;
        // Assigns the backing field directly, so no PropertyChanged fires during construction.
        // Rows start openable until the host pushes a recompute. OpenDisabledReason starts null,
        // so OpenToolTip shows the generic hint.
        _canOpen = true;
    }

    /// <summary>File the warning fired against (or the header summary
    /// line for header rows).</summary>
    public string File { get; }

    /// <summary>Free-form reason text, or empty for header rows.</summary>
    public string Reason { get; }

    /// <summary>
    /// True when this row is the per-archive / per-set header line;
    /// false when it's a per-warning file row.
    /// </summary>
    public bool IsHeader { get; }

    /// <summary>
    /// Convenience inverse of <see cref="IsHeader"/>. Bound by AXAML
    /// to switch row colour and typography between headers and
    /// file rows.
    /// </summary>
    public bool IsFileRow => !IsHeader;

    /// <summary>
    /// Path inside the project's extracted archive that the host can
    /// open the raw-log viewer against. Null when no extracted path
    /// was supplied.
    /// </summary>
    public string? ExtractedPath { get; }

    /// <summary>
    /// True when <see cref="ExtractedPath"/> is non-null.
    /// </summary>
    public bool HasExtractedPath => ExtractedPath != null;

    /// <summary>
    /// Size of the nested file in bytes. 0 when not supplied.
    /// </summary>
    public long SizeBytes { get; }

    /// <summary>
    /// Mutable per-row openability flag, bound to the row's
    /// "Open this raw log" button so the host can push a recompute
    /// after every extraction-state change. Defaults to <c>true</c>.
    /// </summary>
    [ObservableProperty]
    private bool _canOpen;

    /// <summary>
    /// Mutable per-row reason string the "Open this raw log" button's
    /// tooltip surfaces when the row cannot be opened.
    /// <see cref="OpenToolTip"/> re-evaluates whenever this changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(OpenToolTip))]
    private string? _openDisabledReason;

    /// <summary>
    /// Computed tooltip text for the per-row "Open this raw log"
    /// button. Returns <see cref="OpenDisabledReason"/> when set and
    /// falls back to a generic "open the extracted file" hint
    /// otherwise.
    /// </summary>
    public string OpenToolTip =>
        OpenDisabledReason ?? "Open the extracted file in the raw log viewer";
}
