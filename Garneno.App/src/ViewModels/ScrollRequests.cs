/*
 * Event argument types, each carrying the one item a scroll-and-focus request targets: a log row,
 * a finding card or a chat message.
 */
using System;

namespace Garneno.App.ViewModels;

// Scroll-and-focus request args.
public sealed class ScrollToRowRequestedEventArgs(LogLineRow row) : EventArgs
{
    public LogLineRow Row { get; } = row;
}

public sealed class ScrollToFindingRequestedEventArgs(FindingCardViewModel finding) : EventArgs
{
    public FindingCardViewModel Finding { get; } = finding;
}

public sealed class ScrollToMessageRequestedEventArgs(ChatMessageItem message) : EventArgs
{
    public ChatMessageItem Message { get; } = message;
}
