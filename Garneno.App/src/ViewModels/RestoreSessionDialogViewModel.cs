/*
 * Turns a RecoveryOffer into fixed display text for the restore prompt, all of it built once in
 * the constructor, and reports the user's choice back. The Restore and Discard commands set Result
 * and then raise CloseRequested, so the host can close the dialog and read the choice afterwards.
 * All formatted text uses the invariant culture.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CommunityToolkit.Mvvm.Input;
using Garneno.App.Services.Recovery;

namespace Garneno.App.ViewModels;

/// <summary>
/// ViewModel for the startup “Restore previous investigation?” offer.
/// Deliberately carries no <c>ObservableObject</c> baggage — the display
/// properties are set once at construction, so a change-notification base
/// would only add generated surface to a model whose display never changes.
/// </summary>
public sealed partial class RestoreSessionDialogViewModel
{
    public RestoreSessionDialogViewModel(RecoveryOffer offer)
    {
        ArgumentNullException.ThrowIfNull(offer);
        Headline = BuildHeadline(offer);
        // The timestamp uses a fixed 24-hour year-month-day pattern whatever the user's locale is.
        LastSavedDisplay = string.Create(
            CultureInfo.InvariantCulture,
            $"Last saved {offer.LastSavedUtc:yyyy-MM-dd HH:mm} UTC");
        SourceLines = BuildSourceLines(offer);
        // HasSourceLines follows the snapshot's source list, while HasMissingSources follows
        // MissingSourcePaths, so the two can disagree when the offer has no snapshot.
        HasSourceLines = SourceLines.Count > 0;
        HasMissingSources = offer.MissingSourcePaths.Count > 0;
        // Zero missing paths yield an empty note and one gets the singular sentence. Any other
        // count, such as 3, is put into the plural sentence.
        MissingSourcesNote = offer.MissingSourcePaths.Count switch
        {
            0 => string.Empty,
            1 => "1 source file no longer exists — its log lines cannot be re-loaded; the findings and chat that reference it are restored anyway.",
            var n => string.Create(CultureInfo.InvariantCulture,
                $"{n} source files no longer exist — their log lines cannot be re-loaded; the findings and chat that reference them are restored anyway.")
        };
    }

    public string Title { get; } = "Restore previous investigation?";

    public string BodyText { get; } = "Garneno didn't shut down cleanly last time, but the investigation was autosaved. Restore brings back the findings, the analysis lens, the objective, and the chat with LILA — without re-running any analysis (no tokens are spent). Source files that still exist are re-read locally. Discard archives the autosave instead; it stays on disk until retention prunes it.";

    public string Headline { get; }

    public string LastSavedDisplay { get; }

    /// <summary>Bulleted source lines, missing ones flagged.</summary>
    public IReadOnlyList<string> SourceLines { get; }

    public bool HasSourceLines { get; }

    public bool HasMissingSources { get; }

    public string MissingSourcesNote { get; }

    /// <summary>
    /// <c>true</c> = restore, <c>false</c> = discard. Set by the button
    /// commands; <c>null</c> until one of them runs.
    /// </summary>
    public bool? Result { get; private set; }

    public event EventHandler? CloseRequested;

    [RelayCommand]
    private void Restore()
    {
        Result = true;
        // Result is set before the event fires, so a handler that closes the dialog already sees
        // the choice.
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    [RelayCommand]
    private void Discard()
    {
        Result = false;
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Only nonzero counts are joined: 2 sources, 1 finding and 0 chat turns give "2 sources · 1
    /// finding". When all three counts are zero, the generic fallback text is used.
    /// </summary>
    private static string BuildHeadline(RecoveryOffer offer)
    {
        var parts = new List<string>();
        if (offer.SourceCount > 0)
        {
            parts.Add(Pluralize(offer.SourceCount, "source", "sources"));
        }

        if (offer.FindingCount > 0)
        {
            parts.Add(Pluralize(offer.FindingCount, "finding", "findings"));
        }

        if (offer.ChatTurnCount > 0)
        {
            parts.Add(Pluralize(offer.ChatTurnCount, "chat turn", "chat turns"));
        }

        return parts.Count > 0 ? string.Join(" · ", parts) : "Recovered investigation";
    }

    private static List<string> BuildSourceLines(RecoveryOffer offer)
    {
        // Without a snapshot there are no source names to list, so the list stays empty even if
        // missing paths were reported.
        if (offer.Snapshot is null)
        {
            return new List<string>();
        }

        var lines = new List<string>();
        foreach (var src in offer.Snapshot.Sources)
        {
            // Paths are matched ignoring case. A match adds the "(missing)" marker after two
            // spaces.
            var missing = offer.MissingSourcePaths.Contains(src.OriginalPath,
                System.StringComparer.OrdinalIgnoreCase);
            lines.Add(missing
                ? string.Create(CultureInfo.InvariantCulture, $"• {src.DisplayName}  (missing)")
                : string.Create(CultureInfo.InvariantCulture, $"• {src.DisplayName}"));
        }

        return lines;
    }

    /// <summary>
    /// N0 adds group separators in the invariant culture, so 1200 becomes "1,200 findings". Only a
    /// count of exactly 1 takes the singular.
    /// </summary>
    private static string Pluralize(int count, string singular, string plural)
        => string.Create(
            CultureInfo.InvariantCulture,
            $"{count:N0} {(count == 1 ? singular : plural)}");
}
