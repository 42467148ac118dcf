/*
 * Routes investigation handoffs to a chat panel registered through Attach. HandoffAsync brings the
 * chat surface forward, then awaits the panel's own submission and returns its result unchanged.
 * Until Attach has run, each handoff is logged as a warning and answered with a ChatNotReady
 * result instead of throwing.
 */
using Garneno.App.ViewModels;
using Garneno.Core.Investigation;
using Microsoft.Extensions.Logging;

namespace Garneno.App.Services;

/// <summary>Composition-time ownership handoff target. <see cref="Attach"/> is called
/// after the shell and its chat panel exist. Requests that arrive before that return a
/// logged chat-not-ready result.</summary>
public sealed partial class InvestigationHandoffBroker : IInvestigationHandoffBroker
{
    private readonly ILogger<InvestigationHandoffBroker> _logger;
    private ChatPanelViewModel? _chatPanel;
    private Action? _activateChat;

    public InvestigationHandoffBroker(ILogger<InvestigationHandoffBroker> logger)
    {
        ArgumentNullException.ThrowIfNull(logger);
        _logger = logger;
    }

    /// <summary>
    /// A second call replaces both targets, so later handoffs go to the most recently attached
    /// panel.
    /// </summary>
    public void Attach(ChatPanelViewModel chatPanel, Action activateChat)
    {
        ArgumentNullException.ThrowIfNull(chatPanel);
        ArgumentNullException.ThrowIfNull(activateChat);
        _chatPanel = chatPanel;
        _activateChat = activateChat;
    }

    public async Task<InvestigationHandoffResult> HandoffAsync(
        InvestigationHandoff handoff,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(handoff);
        // Both fields are read into locals once, so the null check and the calls below use the
        // same pair even if Attach runs meanwhile.
        var chatPanel = _chatPanel;
        var activateChat = _activateChat;
        if (chatPanel is null || activateChat is null)
        {
            LogNotReady(handoff.OriginKind, handoff.OriginId);
            return new InvestigationHandoffResult(InvestigationHandoffDisposition.ChatNotReady);
        }
        // The chat is activated before submission starts, so the surface is shown first.
        activateChat();
        // ConfigureAwait(true) resumes on the caller's captured context rather than a pool thread.
        return await chatPanel.SubmitHandoffAsync(handoff, cancellationToken)
            .ConfigureAwait(true);
    }

    [LoggerMessage(
        EventId = 1,
        Level = LogLevel.Warning,
        Message = "Investigation handoff for {OriginKind} '{OriginId}' arrived before the chat surface was attached")]
    private partial void LogNotReady(
        InvestigationOriginKind originKind,
        string originId);
}

/// <summary>Hand-off outcome; <see cref="Submitted"/> is true only for the submitted
/// disposition.</summary>
public sealed record InvestigationHandoffResult(
    InvestigationHandoffDisposition Disposition)
{
    public bool Submitted => Disposition == InvestigationHandoffDisposition.Submitted;
}
