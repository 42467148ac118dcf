namespace Garneno.App.ViewModels;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Garneno.App.Services;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

/// <summary>
/// A single file line attached to a warning, with the reason it was reported and, optionally,
/// its size and the path of its extracted copy.
/// </summary>
public sealed record WarningDetailFileRow(
    string RelativePath,
    string ReasonText,
    long SizeBytes = 0,
    string? ExtractedPath = null) {
    /// <summary>Orders rows by reason, then by relative path (ordinal).</summary>
    public static IReadOnlyList<WarningDetailFileRow> SortForDisplay(IEnumerable<WarningDetailFileRow> rows) {
        ArgumentNullException.ThrowIfNull(rows);
        // Materialised into an array so later grouping and copying reuse the same order instead of
        // re-sorting.
        return [.. rows
            .OrderBy(r => r.ReasonText, StringComparer.Ordinal)
            .ThenBy(r => r.RelativePath, StringComparer.Ordinal)];
    }
}

/// <summary>
/// Payload raised when the full detail of a warning is requested.
/// </summary>
public sealed class WarningDetailRequestedEventArgs(AnalysisWarning warning) : EventArgs {
    public AnalysisWarning Warning { get; } = warning;
}

/// <summary>
/// View model for the full-detail modal: seeds one dialog per click so each modal
/// instance has its own copied-feedback state and close handler.
/// </summary>
public sealed partial class WarningDetailDialogViewModel : ObservableObject {
    private readonly IClipboardService? _clipboard;
    private readonly IReadOnlyList<WarningDetailFileRow> _sortedRows;

    public WarningDetailDialogViewModel(
        string detailText,
        IClipboardService? clipboard = null,
        IReadOnlyList<WarningDetailFileRow>? rows = null) {
        ArgumentNullException.ThrowIfNull(detailText);
        DetailText = detailText;
        _clipboard = clipboard;
        // Null or empty input becomes an empty list, so HasRows is false and the modal falls back
        // to DetailText.
        _sortedRows = rows is { Count: > 0 } ? WarningDetailFileRow.SortForDisplay(rows) : [];
        Rows = BuildRows(_sortedRows);
    }

    public string DetailText { get; }

    /// <summary>Optional file-level rows; empty when the warning has no structured attached files.</summary>
    public IReadOnlyList<WarningDetailRow> Rows { get; }

    /// <summary>Whether the modal is showing file rows (true) or the raw-text fallback (false).</summary>
    public bool HasRows => Rows.Count > 0;

    [ObservableProperty]
    private string _copyFeedback = string.Empty;

    [RelayCommand]
    private async System.Threading.Tasks.Task CopyAsync(System.Threading.CancellationToken ct) {
        if (_clipboard is null) {
            CopyFeedback = "Clipboard unavailable";
            return;
        }
        // With rows, the copy is one "path<TAB>reason" line per file in display order, without
        // group headers; otherwise the raw detail text is copied.
        string payload = HasRows
            ? string.Join('\n', _sortedRows.Select(r => r.RelativePath + "\t" + r.ReasonText))
            : DetailText;
        // Resumes on the captured context because CopyFeedback is a bound property updated after
        // the await.
        bool ok = await _clipboard.SetTextAsync(payload, ct).ConfigureAwait(true);
        CopyFeedback = ok ? "Copied" : "Copy failed";
    }

    [RelayCommand]
    private void Close() {
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    private static List<WarningDetailRow> BuildRows(IReadOnlyList<WarningDetailFileRow> sortedRows) {
        if (sortedRows.Count == 0) {
            return [];
        }
        // Rows sharing the same reason collapse into one "Reason (N)" group header followed by its file rows.
        List<WarningDetailRow> list = new(sortedRows.Count + 4);
        // Grouping keeps first-seen order, and the input is already sorted by reason, so each
        // reason forms one contiguous block.
        IEnumerable<IGrouping<string, WarningDetailFileRow>> byReason = sortedRows.GroupBy(
            r => r.ReasonText,
            StringComparer.Ordinal);
        foreach (IGrouping<string, WarningDetailFileRow> g in byReason) {
            // The header count, e.g. "Oversized (3)", is the number of files in this reason group.
            int n = g.Count();
            list.Add(new WarningDetailRow(
                string.Create(CultureInfo.InvariantCulture, $"{g.Key} ({n})"),
                string.Empty,
                isHeader: true));
            foreach (WarningDetailFileRow r in g) {
                list.Add(new WarningDetailRow(r.RelativePath, r.ReasonText, isHeader: false, r.ExtractedPath, r.SizeBytes));
            }
        }
        return list;
    }

    /// <summary>
    /// Builds an <see cref="OpenLogFileRequest"/> for a detail row backed by an <c>ExtractedPath</c>.
    /// Returns null when the row has no extracted path or its temp extract is missing on disk.
    /// </summary>
    public static OpenLogFileRequest? PrepareOpen(WarningDetailRow row, Func<string, bool> fileExists) {
        ArgumentNullException.ThrowIfNull(row);
        ArgumentNullException.ThrowIfNull(fileExists);
        string? extracted = row.ExtractedPath;
        if (extracted is null) {
            return null;
        }
        // A missing extract also marks the row as not openable with a reason, so the view can
        // disable it instead of failing later.
        if (!fileExists(extracted)) {
            row.CanOpen = false;
            row.OpenDisabledReason =
                "The file is no longer on disk (extracted archive contents are temporary).";
            return null;
        }
        // Re-enabled on success so a row that was disabled earlier recovers when its file is
        // present again.
        row.CanOpen = true;
        row.OpenDisabledReason = null;
        // No session is passed, so the file opens on its own using the row's display name and
        // size.
        return new OpenLogFileRequest(
            AbsolutePath: extracted,
            DisplayName: row.File,
            SourceId: null,
            ByteLength: row.SizeBytes);
    }

    public event EventHandler? CloseRequested;
}
