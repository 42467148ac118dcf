using System;
using System.Threading;

using Avalonia.Controls;

namespace Garneno.App.Common;

/// <summary>
/// The dialogs' shared cancellation lifecycle — one <see cref="CancellationTokenSource"/> linked to the
/// host window's <c>Closed</c> event, replacing the identical CancellationTokenSource field plus
/// <c>Closed += ... .Cancel()</c> each dialog once carried. Create one per dialog instance in
/// the constructor and dispose it in the dialog's <c>OnClosedCore</c>: while the host lives, work cancels on
/// BOTH dialog close and window close; past dispose, a later window close is a no-op.
/// </summary>
public sealed class DialogWorkSession : IDisposable
{
    /// <summary>
    /// Owned by the session; cancelled and disposed only in Dispose.
    /// </summary>
    private readonly CancellationTokenSource _windowClosed = new();

    public DialogWorkSession(Window window)
    {
        ArgumentNullException.ThrowIfNull(window);
        Token = _windowClosed.Token;
        // The handler detaches itself on close; if the session is disposed first it stays attached
        // and the later close hits ObjectDisposedException, which is caught.
        window.Closed += OnWindowClosed;
    }

    public CancellationToken Token { get; }

    /// <summary>
    /// The cancellation-plumbing chokepoint. Returns a per-work-unit CTS linked to this session's
    /// window-close token and the caller's token (which may be
    /// <see cref="CancellationToken.None"/>), so each dialog's work-cancel CTS is ONE call. Caller owns the
    /// returned source's lifetime (dispose per work unit); when
    /// EITHER the window closes OR the external token fires, this source cancels.
    /// </summary>
    public CancellationTokenSource CreateWorkCts(CancellationToken external = default)
        => CancellationTokenSource.CreateLinkedTokenSource(Token, external);

    public void Dispose()
    {
        // Cancel before dispose so work still holding the token is told to stop when the dialog
        // closes.
        _windowClosed.Cancel();
        _windowClosed.Dispose();
    }

    private void OnWindowClosed(object? sender, EventArgs e)
    {
        // Detach first so a closed host is not kept strongly referenced through this handler.
        if (sender is Window host)
        {
            host.Closed -= OnWindowClosed;
        }
        try
        {
            _windowClosed.Cancel();
        }
        catch (ObjectDisposedException)
        {
            // The session was already disposed; nothing left to cancel.
        }
    }
}
