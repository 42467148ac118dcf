/*
 * Builds the wording and result for a confirmation dialog shown before the current session is
 * replaced, closed, or has its timestamps re-read. The constructor uses the action to pick the
 * title and button label, turns the counts into a headline, and writes a body text naming what
 * will be discarded. The Confirm and Cancel commands record the answer in Result and raise
 * CloseRequested so the hosting view can close the dialog.
 */
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Garneno.App.Services;

namespace Garneno.App.ViewModels;

public sealed partial class SessionReplaceConfirmDialogViewModel : ObservableObject
{
    public SessionReplaceConfirmDialogViewModel(
        int sourceCount,
        int findingCount,
        int chatMessageCount,
        SessionReplaceAction action = SessionReplaceAction.OpenProject)
    {
        // OpenProject, StartWorkflow and any other action without its own case share the "Replace"
        // title and button label.
        Title = action switch
        {
            SessionReplaceAction.CloseSession => "Close current session?",
            SessionReplaceAction.ReinterpretTimestamps => "Re-read timestamps?",
            _ => "Replace current session?",
        };
        Headline = BuildHeadline(sourceCount, findingCount, chatMessageCount);
        BodyText = BuildBodyText(action, findingCount, chatMessageCount);
        ConfirmButtonText = action switch
        {
            SessionReplaceAction.CloseSession => "Close session",
            SessionReplaceAction.ReinterpretTimestamps => "Re-read timestamps",
            _ => "Replace session",
        };
    }

    public string Title { get; }

    public string Headline { get; }

    public string BodyText { get; }

    public string ConfirmButtonText { get; }

    /// <summary>
    /// Null until Confirm or Cancel runs, so a dialog closed by any other means leaves it null
    /// rather than false.
    /// </summary>
    public bool? Result { get; private set; }

    public event EventHandler? CloseRequested;

    [RelayCommand]
    private void Confirm()
    {
        Result = true;
        // Result is assigned before the event fires, so handlers that read it see the final
        // answer.
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    [RelayCommand]
    private void Cancel()
    {
        Result = false;
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    private static string BuildBodyText(SessionReplaceAction action, int findingCount, int chatMessageCount)
    {
        var hasFindings = findingCount > 0;
        var hasChat = chatMessageCount > 0;
        // The loaded logs are always named, because sourceCount is not passed in; findings and
        // chat are added only when their counts are positive.
        var workPhrase = hasFindings && hasChat
            ? "the loaded logs, findings, and chat"
            : hasFindings
                ? "the loaded logs and findings"
                : hasChat
                    ? "the loaded logs and chat"
                    : "the loaded logs";

        // ReinterpretTimestamps ignores workPhrase and the counts entirely, since re-reading
        // timestamps keeps the session and only makes the findings stale.
        return action switch
        {
            SessionReplaceAction.ReinterpretTimestamps
                => "Re-reading timestamps in a different zone changes the "
                    + "merged timeline. The findings on screen were computed "
                    + "from the current timestamps — re-run the analysis to "
                    + "refresh them.",
            SessionReplaceAction.StartWorkflow
                => "Starting a guided workflow replaces your current "
                    + "session — " + workPhrase + " in this window will be "
                    + "closed. Anything not saved to a project will be "
                    + "discarded. To keep this session, cancel and save it "
                    + "first (File → Save Project As…).",
            SessionReplaceAction.CloseSession
                => "Closing the session clears " + workPhrase + " in this "
                    + "window. Anything not saved to a project will be "
                    + "discarded. To keep this session, cancel and save it "
                    + "first (File → Save Project As…).",
            _
                => "Opening a project replaces your current session — "
                    + workPhrase + " in this window will be closed. Anything "
                    + "not saved to a project will be discarded. To keep this "
                    + "session, cancel and save it first (File → Save Project "
                    + "As…).",
        };
    }

    /// <summary>
    /// Zero counts are left out, so counts of 3, 0 and 1 give "3 sources · 1 chat message", and
    /// counts that are all zero fall back to "Active session".
    /// </summary>
    private static string BuildHeadline(int sourceCount, int findingCount, int chatMessageCount)
    {
        var parts = new List<string>();
        if (sourceCount > 0)
        {
            parts.Add(Pluralize(sourceCount, "source", "sources"));
        }

        if (findingCount > 0)
        {
            parts.Add(Pluralize(findingCount, "finding", "findings"));
        }

        if (chatMessageCount > 0)
        {
            parts.Add(Pluralize(chatMessageCount, "chat message", "chat messages"));
        }

        return parts.Count > 0 ? string.Join(" · ", parts) : "Active session";
    }

    private static string Pluralize(int count, string singular, string plural)
    {
        // Invariant N0 formatting adds group separators and no decimals, so 1234 becomes "1,234
        // findings"; only a count of exactly 1 takes the singular.
        return $"{count.ToString("N0", CultureInfo.InvariantCulture)} {(count == 1 ? singular : plural)}";
    }
}
