using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Garneno.App.ViewModels;

/// <summary>
/// View model for the close-confirmation dialog. The host supplies a snapshot of the
/// active session's breakdown at construction time so the prompt mirrors what the user
/// is about to discard rather than just "are you sure". Emits a
/// <see cref="CloseRequested"/> event when the user makes a choice; the host closes the
/// window or cancels the pending close.
/// </summary>
public sealed partial class CloseConfirmDialogViewModel : ObservableObject
{
    /// <summary>
    /// Counts are read once here; the headline does not follow later changes to the session.
    /// </summary>
    public CloseConfirmDialogViewModel(int sourceCount, int findingCount, int chatMessageCount)
    {
        Title = "Close Garneno?";
        Headline = BuildHeadline(sourceCount, findingCount, chatMessageCount);
        BodyText = "Your loaded logs, findings, and chat are held in memory and aren't saved automatically — closing Garneno discards them. To keep this session, cancel and save a project first (File → Save Project). You can disable this prompt in Settings → General.";
    }

    public string Title { get; }

    public string Headline { get; }

    public string BodyText { get; }

    [ObservableProperty]
    private bool _dontAskAgain;

    /// <summary>
    /// True when the user clicked "Close Garneno" — proceed with the close. False when
    /// the user clicked "Cancel" — leave the window open. Callers should treat an
    /// unset Result (window dismissed by any other means) as False, since losing the
    /// user's data is the failure case we're trying to prevent.
    /// </summary>
    public bool? Result { get; private set; }

    public event EventHandler? CloseRequested;

    [RelayCommand]
    private void Confirm()
    {
        // Result is set before the event fires, so a handler that closes the window already sees
        // the choice.
        Result = true;
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    [RelayCommand]
    private void Cancel()
    {
        Result = false;
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Only non-zero counts are listed, e.g. (3, 0, 1) gives "3 sources · 1 chat message".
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

        // If the host fired the close with an empty session (close button on an empty
        // app), give the user something sane to confirm against rather than a blank
        // headline.
        return parts.Count == 0 ? "Active session" : string.Join(" · ", parts);
    }

    /// <summary>
    /// N0 groups thousands with commas under invariant culture, e.g. 1234 gives "1,234 findings";
    /// only a count of exactly 1 takes the singular, so 0 and negatives stay plural.
    /// </summary>
    private static string Pluralize(int count, string singular, string plural)
        => string.Create(CultureInfo.InvariantCulture, $"{count:N0} {(count == 1 ? singular : plural)}");
}
