using Garneno.App.ViewModels;

namespace Garneno.App.Services;

/// <summary>
/// Snapshot of the log panel's state at the moment the user clicked
/// <i>Explain</i> on a particular row. Captured once and handed to the
/// shell's explain-request handler so the handler doesn't have to
/// reach back into the log panel — and so the neighbour rows don't
/// drift if the user scrolls elsewhere while the request is still in
/// flight.
/// </summary>
/// <param name="Target">The row the user clicked Explain on.</param>
/// <param name="Preceding">
/// Visible rows ending immediately before <paramref name="Target"/>,
/// oldest first. Empty when the target is the first visible row.
/// </param>
/// <param name="Following">
/// Visible rows beginning immediately after
/// <paramref name="Target"/>, oldest first. Empty when the target
/// is the last visible row.
/// </param>
public sealed record EventExplainContext(
    LogLineRow Target,
    IReadOnlyList<LogLineRow> Preceding,
    IReadOnlyList<LogLineRow> Following);

/// <summary>
/// Event payload raised when the user triggers an <i>Explain</i> on a
/// log row. Carries the captured <see cref="EventExplainContext"/>.
/// </summary>
public sealed class ExplainRequestedEventArgs : EventArgs
{
    /// <summary>
    /// The context is stored as given, with no null check, so the shell receives exactly what the
    /// log panel captured.
    /// </summary>
    public ExplainRequestedEventArgs(EventExplainContext context)
    {
        Context = context;
    }

    /// <summary>
    /// Read-only so every handler of one event sees the same captured snapshot; a handler cannot
    /// replace it for later handlers.
    /// </summary>
    public EventExplainContext Context { get; }
}
