using System.Globalization;
using System.Net;
using System.Net.Sockets;

using Garneno.Core.Syslog;

using Microsoft.Extensions.Logging.Abstractions;

namespace Garneno.App;

/// <summary>
/// Deterministic, offline end-to-end check of the syslog capture core's real UDP bind and
/// loopback datagram delivery.
/// </summary>
/// <remarks>
/// Binds a genuine OS socket on a randomly chosen port, sends one RFC 3164-shaped
/// datagram to it over <see cref="IPAddress.Loopback"/>, and asserts the full ingestion path
/// actually delivers: the listener surfaces it, the <see cref="SyslogCaptureBuffer"/>
/// holds its marker text, the <see cref="SyslogSourceTracker"/> attributes it to
/// <c>127.0.0.1</c>, and <see cref="SyslogDiskSpooler"/> writes it to a real segment
/// file (a second, independent <see cref="FileStream"/> over the same path confirms the
/// bytes are on disk). It never sends anything off the machine.
/// The port is chosen randomly and <see cref="SyslogListener.IsListening"/> is consulted
/// after every start attempt, so an occupied port is retried instead of letting an unbound
/// listener run the rest of the check.
/// </remarks>
public static partial class SelfTest
{
    /// <summary>
    /// Sends UDP datagrams to the listener's loopback port, repeating until the listener
    /// has raised its first line, then confirms the marker reached all three capture-side sinks.
    /// </summary>
    /// <returns>A short human-readable summary on success.</returns>
    /// <exception cref="InvalidOperationException">The datagram did not reach a sink within ~5 s of sends, or a sink did not hold it.</exception>
    public static async Task<string> RunSyslogCaptureOnceAsync()
    {
        const string marker = "selftest syslog datagram";

        // The spool's scratch directory is private to this run and removed in the finally.
        string scratchDir = Path.Combine(Path.GetTempPath(),
            string.Create(CultureInfo.InvariantCulture, $"garneno-selftest-syslog-{Guid.NewGuid():N}"));
        try
        {
            SyslogListener listener = new(NullLogger<SyslogListener>.Instance);
            // Disposal order matters: the spooler's scope is nested inside the listener's, so the
            // spooler is disposed first while the listener it subscribes to still exists.
            await using (listener.ConfigureAwait(false))
            {
                // The buffer, tracker and spooler are all built over the same listener before it
                // starts, so none of them can miss the first line it raises.
                SyslogCaptureBuffer buffer = new(listener, TimeProvider.System, 100000, 67108864L);
                SyslogSourceTracker tracker = new(listener, TimeProvider.System);
                SyslogDiskSpooler spooler = new(listener, NullLogger<SyslogDiskSpooler>.Instance, 65536, 268435456L, null, null);

                // RunContinuationsAsynchronously keeps the awaiting code off the listener's
                // receive thread when the first line is signalled.
                TaskCompletionSource fannedOut = new(TaskCreationOptions.RunContinuationsAsynchronously);
                // TrySetResult rather than SetResult because every resent datagram raises
                // LineReceived again, and a second SetResult on a completed source would throw
                // inside the listener's event.
                listener.LineReceived += (_, _) => fannedOut.TrySetResult();

                await using (spooler.ConfigureAwait(false))
                {
                    // Retrying a handful of times absorbs a brief collision with a port already
                    // held by another process.
                    int port = 0;
                    for (int attempt = 0; attempt < 10 && port == 0; attempt++)
                    {
                        // Candidates are drawn from [20000, 60000), the upper bound being
                        // exclusive, which keeps clear of well-known ports.
                        int candidate = System.Security.Cryptography.RandomNumberGenerator.GetInt32(20000, 60000);
                        await listener.StartAsync(candidate, 0, Guid.NewGuid(), DateTimeOffset.UtcNow.Year, CancellationToken.None).ConfigureAwait(false);
                        // StartAsync can return without having bound the port, so IsListening is
                        // the real bind check; a failed attempt is stopped before the next
                        // candidate is tried.
                        if (listener.IsListening)
                        {
                            port = candidate;
                        }
                        else
                        {
                            await listener.StopAsync().ConfigureAwait(false);
                        }
                    }

                    // Port zero doubles as the "not yet bound" sentinel, so the loop ends early on
                    // the first successful bind.
                    if (port == 0)
                    {
                        throw new InvalidOperationException("Could not bind any ephemeral loopback UDP port in 10 attempts — the listener's bind path is broken (or the machine's ephemeral range is exhausted).");
                    }

                    try
                    {
                        // The session starts only after the bind succeeded, so a failed bind never
                        // creates spool files.
                        spooler.BeginSession(scratchDir, 0L);

                        // One datagram at a time, with a brief yield so the receive loop can wake,
                        // until the listener has raised its first line.
                        byte[] datagram = System.Text.Encoding.UTF8.GetBytes("<134>Aug 17 12:00:00 selftest-host garneno: " + marker);
                        using UdpClient sender = new();
                        using CancellationTokenSource cts = new(TimeSpan.FromSeconds(5));
                        try
                        {
                            // Datagrams are resent because UDP may drop one, or the first may
                            // arrive before the receive loop is reading; any duplicates that land
                            // are harmless since the checks below only look at the first ring line
                            // and the first source.
                            while (!fannedOut.Task.IsCompleted)
                            {
                                await sender.SendAsync(datagram, new IPEndPoint(IPAddress.Loopback, port), cts.Token).ConfigureAwait(false);
                                await Task.Delay(50, cts.Token).ConfigureAwait(false);
                            }
                        }
                        catch (OperationCanceledException) when (cts.IsCancellationRequested)
                        {
                            IFormatProvider wf = CultureInfo.InvariantCulture;
                            throw new InvalidOperationException(string.Create(wf, $"No datagram reached the capture ring within 5 s of repeated sends to UDP :{port} — the socket receive loop is dead."));
                        }

                        // The datagram must be in the in-memory ring...
                        IReadOnlyList<SyslogLineEventArgs> ringLines = buffer.Snapshot();
                        if (ringLines.Count == 0 || !ringLines[0].Line.Text.Contains(marker, StringComparison.Ordinal))
                        {
                            throw new InvalidOperationException("The capture ring holds no line containing the sent marker — the listener→buffer path is broken.");
                        }

                        // ...must be attributed to loopback in the per-source tracker...
                        IReadOnlyList<SyslogSourceStat> trackerStats = tracker.Snapshot();
                        if (trackerStats.Count == 0 || !string.Equals(trackerStats[0].Address, "127.0.0.1", StringComparison.Ordinal))
                        {
                            throw new InvalidOperationException("The per-source tracker did not attribute the datagram to 127.0.0.1 — the listener→tracker path is broken.");
                        }

                        // Flush before reading the segment back, otherwise the marker may still
                        // sit in the spooler's write buffer and the disk check would fail
                        // spuriously.
                        await spooler.FlushAsync().ConfigureAwait(false);

                        // ...and must actually be on disk: reopen the segment file through a second,
                        // independent FileStream (FileShare.ReadWrite — the spool still owns it).
                        IReadOnlyList<SyslogSpoolSegmentSnapshot> segments = spooler.SnapshotSegments();
                        if (segments.Count == 0)
                        {
                            throw new InvalidOperationException("The disk spool created no segment file — the listener→spool path is broken.");
                        }

                        string onDisk;
                        // FileShare.ReadWrite is required because the spooler still holds the
                        // segment open for writing; a stricter share mode would fail to open it.
                        FileStream reread = new(segments[0].Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                        await using (reread.ConfigureAwait(false))
                        using (StreamReader reader = new(reread, System.Text.Encoding.UTF8))
                        {
                            onDisk = await reader.ReadToEndAsync(CancellationToken.None).ConfigureAwait(false);
                        }

                        if (!onDisk.Contains(marker, StringComparison.Ordinal))
                        {
                            throw new InvalidOperationException("The spool segment on disk does not contain the sent marker after FlushAsync — the durability barrier is broken.");
                        }

                        // BytesWritten is read before EndSessionAsync so the summary reports the
                        // count from the session that was just checked.
                        long bytesWritten = spooler.BytesWritten;
                        await spooler.EndSessionAsync().ConfigureAwait(false);

                        IFormatProvider end = CultureInfo.InvariantCulture;
                        return string.Create(end, $"OK — UDP :{port} → ring {buffer.Count} line(s), tracker {trackerStats.Count} source(s), spool {bytesWritten} byte(s) in {segments.Count} segment(s)");
                    }
                    finally
                    {
                        // Stopping here runs on every exit path after a successful bind, including
                        // failed assertions, so the port is released before disposal.
                        await listener.StopAsync().ConfigureAwait(false);
                    }
                }
            }
        }
        finally
        {
            // Best-effort cleanup of the scratch directory; a locked or already-gone file
            // is tolerated on the way out.
            try
            {
                // This cleanup runs even when the check throws, and its own IO or access errors
                // are swallowed so they cannot mask the original exception.
                if (Directory.Exists(scratchDir))
                {
                    Directory.Delete(scratchDir, recursive: true);
                }
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
    }
}
