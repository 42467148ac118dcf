using System;
using Garneno.App.Services;

namespace Garneno.App.ViewModels;

/// <summary>
/// Carries a <see cref="ChatConversationViewModel.TranscriptPopOutRequested"/>
/// event's payload — the handoff the view-model chose — so the view needs no
/// out-of-band "which button was it?" lookup (in review,
/// reading the last-pressed accent through <c>ButtonClickState</c>'s statics
/// left a stale window after a failed retry).
/// </summary>
public sealed class PopOutRequestedEventArgs : EventArgs
{
    /// <summary>Builds the payload for one handoff.</summary>
    public PopOutRequestedEventArgs(OpenLogFileRequest request)
    {
        // The request is stored exactly as passed. There is no null check, so handlers receive
        // whatever the raiser supplied.
        Request = request;
    }

    /// <summary>The preloaded log-file target the chat builds after opening
    /// its transcript window.</summary>
    public OpenLogFileRequest Request { get; }
}
