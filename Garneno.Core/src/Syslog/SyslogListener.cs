using System.Net;
using System.Net.Sockets;
using System.Text;
using Garneno.Core.Models;
using Garneno.Core.Parsing;
using Microsoft.Extensions.Logging;

namespace Garneno.Core.Syslog;

/// <summary>
/// Listens for syslog traffic on both UDP and TCP concurrently, parses each received datagram or
/// framed line into a <see cref="LogLine"/>, and raises <see cref="LineReceived"/>.
/// Call <see cref="StartAsync"/> to begin listening and <see cref="StopAsync"/> to gracefully stop.
/// </summary>
public sealed partial class SyslogListener(ILogger<SyslogListener> logger) : ISyslogListener
{
    private readonly ILogger<SyslogListener> _logger = logger
        ?? throw new ArgumentNullException(nameof(logger));

    private CancellationTokenSource? _cts;
    private Task? _udpTask;
    private Task? _tcpTask;
    private long _lineCounter;

    /// <summary>Gets a value indicating whether the listener is currently active.</summary>
    public bool IsListening { get; private set; }

    /// <summary>
    /// State of the most recent <see cref="StartAsync"/> attempt. <see cref="SyslogBindState.Listening"/>
    /// when every configured transport bound; <see cref="SyslogBindState.ListeningWithBindFailures"/>
    /// when a configured transport is down; <see cref="SyslogBindState.TotalBindFailure"/> when none
    /// of the configured transports could bind. Reset to <see cref="SyslogBindState.Stopped"/> by
    /// <see cref="StopAsync"/>.
    /// </summary>
    public SyslogBindState BindState { get; private set; }

    /// <summary>
    /// The transports that failed to bind on the most recent <see cref="StartAsync"/> attempt.
    /// Empty after a bind-clean start and after <see cref="StopAsync"/>.
    /// </summary>
    public IReadOnlyList<SyslogBindFailure> BindFailures { get; private set; } = [];

    /// <inheritdoc />
    public event EventHandler<SyslogLineEventArgs>? LineReceived;

    /// <inheritdoc />
    /// <remarks>
    /// A bind failure on either transport does not throw: it is logged, recorded in
    /// <see cref="BindState"/> / <see cref="BindFailures"/>, and the surviving transport keeps
    /// running. When every configured (non-zero) transport fails, nothing is started and
    /// <see cref="BindState"/> becomes <see cref="SyslogBindState.TotalBindFailure"/>.
    /// </remarks>
    /// <exception cref="InvalidOperationException">Thrown when the listener is already running.</exception>
    public Task StartAsync(int udpPort, int tcpPort, Guid sourceId, int yearHint, CancellationToken ct)
    {
        if (IsListening)
        {
            throw new InvalidOperationException("Listener is already running. Call StopAsync first.");
        }

        List<SyslogBindFailure> failures = [];

        UdpClient? udpClient = null;
        if (udpPort > 0)
        {
            try
            {
                udpClient = new UdpClient(udpPort);
            }
            catch (Exception ex) when (ex is not StackOverflowException and not OutOfMemoryException)
            {
                // SocketException (port taken, address reserved) is the common case.
                failures.Add(new SyslogBindFailure("UDP", udpPort, ex.Message));
                LogBindFailed("UDP", udpPort, ex);
            }
        }

        TcpListener? tcpListener = null;
        if (tcpPort > 0)
        {
            try
            {
                tcpListener = new TcpListener(IPAddress.Any, tcpPort);
                tcpListener.Start();
            }
            catch (Exception ex) when (ex is not StackOverflowException and not OutOfMemoryException)
            {
                tcpListener?.Dispose();
                tcpListener = null;
                failures.Add(new SyslogBindFailure("TCP", tcpPort, ex.Message));
                LogBindFailed("TCP", tcpPort, ex);
            }
        }

        BindFailures = failures;

        // Total failure is only meaningful when at least one transport was requested: a (0, 0)
        // start is a no-op that the caller is expected to ignore.
        if ((udpPort > 0 || tcpPort > 0) && udpClient is null && tcpListener is null)
        {
            BindState = SyslogBindState.TotalBindFailure;
            return Task.CompletedTask;
        }

        _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        CancellationToken token = _cts.Token;

        _udpTask = udpClient is null ? Task.CompletedTask : RunUdpAsync(udpClient, udpPort, sourceId, yearHint, token);
        _tcpTask = tcpListener is null
            ? Task.CompletedTask
            : RunTcpAsync(tcpListener, tcpPort, sourceId, yearHint, token);

        IsListening = true;
        BindState = failures.Count > 0 ? SyslogBindState.ListeningWithBindFailures : SyslogBindState.Listening;

        LogListenerStarted(udpPort, tcpPort);
        return Task.CompletedTask;
    }

    [LoggerMessage(EventId = 1, Level = LogLevel.Information,
        Message = "Syslog listener started (UDP:{Udp} TCP:{Tcp})")]
    private partial void LogListenerStarted(int udp, int tcp);

    [LoggerMessage(EventId = 2, Level = LogLevel.Warning,
        Message = "Exception while stopping syslog listener")]
    private partial void LogStopFailed(Exception ex);

    [LoggerMessage(EventId = 3, Level = LogLevel.Information, Message = "Syslog listener stopped")]
    private partial void LogListenerStopped();

    [LoggerMessage(EventId = 4, Level = LogLevel.Debug, Message = "Syslog UDP listening on port {Port}")]
    private partial void LogUdpListening(int port);

    [LoggerMessage(EventId = 5, Level = LogLevel.Debug, Message = "Syslog TCP listening on port {Port}")]
    private partial void LogTcpListening(int port);

    [LoggerMessage(EventId = 6, Level = LogLevel.Error, Message = "Syslog {Transport} bind failed on port {Port}")]
    private partial void LogBindFailed(string transport, int port, Exception ex);

    [LoggerMessage(EventId = 7, Level = LogLevel.Debug,
        Message = "Could not read the remote endpoint of an accepted TCP syslog connection — its lines will carry no sender address")]
    private partial void LogRemoteEndpointUnavailable(Exception ex);

    /// <inheritdoc />
    public async Task StopAsync()
    {
        BindState = SyslogBindState.Stopped;
        BindFailures = [];

        if (!IsListening)
        {
            return;
        }

        if (_cts is not null)
        {
            await _cts.CancelAsync().ConfigureAwait(false);
        }

        try
        {
            await Task.WhenAll(_udpTask
                    ?? Task.CompletedTask,
                _tcpTask
                    ?? Task.CompletedTask)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Expected — running tasks may surface OperationCanceledException on cancellation.
        }
        catch (Exception ex)
        {
            LogStopFailed(ex);
        }
        finally
        {
            _cts?.Dispose();
            _cts = null;
            _udpTask = null;
            _tcpTask = null;
            IsListening = false;
            LogListenerStopped();
        }
    }

    /// <inheritdoc />
    public async ValueTask DisposeAsync()
    {
        await StopAsync().ConfigureAwait(false);
    }

    // -------------------------------------------------------------------------
    // UDP receive loop
    // -------------------------------------------------------------------------

    /// <summary>
    /// Continuously receives UDP datagrams until <paramref name="ct"/> is cancelled.
    /// Each datagram is one syslog message; parsed and forwarded to <see cref="LineReceived"/>
    /// with its sender address taken from <see cref="UdpReceiveResult.RemoteEndPoint"/>.
    /// </summary>
    private async Task RunUdpAsync(
        UdpClient client,
        int port,
        Guid sourceId,
        int yearHint,
        CancellationToken ct)
    {
        using (client)
        {
            LogUdpListening(port);

            while (!ct.IsCancellationRequested)
            {
                UdpReceiveResult result = await client.ReceiveAsync(ct).ConfigureAwait(false);
                string raw = Encoding.UTF8.GetString(result.Buffer);

                long lineNumber = Interlocked.Increment(ref _lineCounter);
                LogLine line = SyslogParser.ParseOne(sourceId, lineNumber, raw, yearHint);

                // A datagram off the wire arrives from a real peer, so its endpoint is always present.
                Emit(line, raw, result.RemoteEndPoint.Address, SyslogTransport.Udp);
            }
        }
    }

    // -------------------------------------------------------------------------
    // TCP accept loop
    // -------------------------------------------------------------------------

    /// <summary>
    /// Accepts incoming TCP connections until <paramref name="ct"/> is cancelled, spawning
    /// a task per client. Each client is handled concurrently so one slow sender cannot
    /// stall the accept loop or other senders.
    /// </summary>
    private async Task RunTcpAsync(
        TcpListener listener,
        int port,
        Guid sourceId,
        int yearHint,
        CancellationToken ct)
    {
        using (listener)
        {
            LogTcpListening(port);

            while (!ct.IsCancellationRequested)
            {
                TcpClient tcpClient = await listener.AcceptTcpClientAsync(ct).ConfigureAwait(false);

                // Capture the remote endpoint on the accept thread, before the connection is handed
                // off: it can throw if the peer already dropped, and ownership of the client moves
                // into HandleTcpClientAsync below.
                IPAddress? remoteAddress = TryGetRemoteAddress(tcpClient);

                // Fire-and-forget per-client task.
                _ = Task.Run(() => HandleTcpClientAsync(tcpClient, remoteAddress, sourceId, yearHint, ct), ct);
            }
        }
    }

    /// <summary>
    /// Reads the peer's IP address from a freshly accepted TCP connection. Returns
    /// <see langword="null"/> when the socket is already gone (the peer dropped between the accept
    /// and this read) — the caller treats that as an untrackable connection rather than a fault.
    /// </summary>
    private IPAddress? TryGetRemoteAddress(TcpClient client)
    {
        try
        {
            return (client.Client.RemoteEndPoint as IPEndPoint)?.Address;
        }
        catch (Exception ex) when (ex is ObjectDisposedException or SocketException)
        {
            // The socket already dropped between AcceptTcpClient and here. The connection still has
            // lines to deliver, so keep it rather than tearing it down before reading a byte; its
            // lines just carry no sender address.
            LogRemoteEndpointUnavailable(ex);
            return null;
        }
    }

    /// <summary>
    /// Reads newline-delimited syslog lines from a connected TCP client until the connection
    /// closes or <paramref name="ct"/> is cancelled.
    /// </summary>
    private async Task HandleTcpClientAsync(
        TcpClient client,
        IPAddress? remoteAddress,
        Guid sourceId,
        int yearHint,
        CancellationToken ct)
    {
        using (client)
        {
            using StreamReader reader = new(client.GetStream(), Encoding.UTF8);

            string? rawLine;
            while (!ct.IsCancellationRequested && (rawLine = await reader.ReadLineAsync(ct).ConfigureAwait(false)) is not null)
            {
                long lineNumber = Interlocked.Increment(ref _lineCounter);
                LogLine line = SyslogParser.ParseOne(sourceId, lineNumber, rawLine, yearHint);
                Emit(line, rawLine, remoteAddress, SyslogTransport.Tcp);
            }
        }
    }

    /// <summary>Invokes <see cref="LineReceived"/> with the parsed line, the line as received and its sender.</summary>
    private void Emit(LogLine line, string raw, IPAddress? remoteAddress, SyslogTransport transport)
    {
        LineReceived?.Invoke(this, new SyslogLineEventArgs(line, remoteAddress, transport, raw));
    }
}
