using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace Garneno.Core.Syslog;

/// <summary>
/// Default <see cref="ISyslogDiskSpooler"/>: spools each accepted line to
/// disk verbatim from a bounded in-memory channel. The spool file is an exact
/// raw copy of what the syslog stream delivers — byte-for-byte preserving
/// timestamp, host, hostname, and the original message.
/// </summary>
/// <remarks>
/// <para>
/// Segmentation: each file is capped at <see cref="DefaultSegmentBytes"/> (256 MB
/// default), rolled at line boundaries so a segment always holds a whole number
/// of lines and each file can be loaded independently.
/// </para>
/// <para>
/// Cap semantics: when the session cap is reached, subsequent writes are dropped
/// (incrementing <see cref="DroppedLineCount"/>) and <c>SessionCapReached</c>
/// fires once. The syslog channel itself stays open — only spooling stops;
/// already-written segments are never deleted or truncated.
/// </para>
/// <para>
/// Durability position: lines are not durable until <see cref="FlushAsync"/> or
/// <see cref="EndSessionAsync"/> confirm the async consumer has written and
/// flushed them. A sudden process termination may lose unflushed buffered lines.
/// Ending a session completes accepted channel work and flushes the active
/// segment before stopping.
/// </para>
/// <para>
/// Fault semantics: on disk I/O failure (simulated disk-full/quota via the
/// <c>segmentStreamFactory</c> seam in tests), the session stops, segments
/// written so far remain intact on disk, subsequent arrivals are counted as
/// dropped, queued flush waiters resolve, and <c>SessionFaulted</c> fires once
/// with a reason string. The live syslog channel stays open.
/// </para>
/// <para>
/// <see cref="SnapshotSegments"/> returns segment paths and byte counts only,
/// in ascending index order (FileSystemInfo ordering is not guaranteed across
/// platforms, so the method sorts explicitly).
/// </para>
/// <para>
/// <see cref="DisposeAsync"/> ends the active session the same way as
/// <see cref="EndSessionAsync"/>, flushing the active segment if one exists.
/// </para>
/// <para>
/// <see cref="BeginSession"/> is rejected while a prior session is accepting
/// lines; call <see cref="EndSessionAsync"/> first (which lets queued lines and
/// flush waiters finish before stopping). After a fault stops a session, a new
/// <see cref="BeginSession"/> can reopen spooling with a fresh channel and
/// reset counters.
/// The constructor subscribes to <see cref="ISyslogListener.LineReceived"/>,
/// which lives for the application's lifetime and never unsubscribes.
/// </para>
/// </remarks>
public sealed partial class SyslogDiskSpooler : ISyslogDiskSpooler, IAsyncDisposable
{
    /// <summary>Default bounded-channel capacity for the in-memory receive buffer.</summary>
    public const int DefaultChannelCapacity = 65_536;

    /// <summary>Default rollover size for a single segment file (256 MB).</summary>
    public const long DefaultSegmentBytes = 268_435_456L;

    /// <summary>
    /// Default buffered-idle flush interval: after a flushless stream of spooled
    /// lines, the active segment is flushed once this quiet period elapses so an
    /// idle buffered writer does not withhold lines until the session ends.
    /// A per-line flush would reintroduce the per-line write cost the buffering
    /// removed, hence the explicit interval and the constructor's override.
    /// <see cref="FlushAsync"/> remains the explicit durability boundary; the
    /// idle flush is an additional bound, not a replacement.
    /// </summary>
    public static readonly TimeSpan DefaultIdleFlushInterval = TimeSpan.FromSeconds(5);

    private readonly ILogger<SyslogDiskSpooler> _logger;
    private readonly int _channelCapacity;
    private readonly long _segmentBytes;
    private readonly TimeSpan _idleFlushInterval;
    private readonly Func<string, Stream> _segmentStreamFactory;

    // _session is the current session; _lastSession is the most recent session
    // that has been replaced or ended. CapReached/faulted/counter readers fall
    // back to _lastSession after EndSessionAsync so results stay readable once
    // the session has stopped. Writes guarded by _gate.
    private SpoolSession? _session;
    private SpoolSession? _lastSession;
    private readonly Lock _gate = new();

    /// <remarks>
    /// The subscription to <paramref name="listener"/> is intentionally
    /// permanent for the listener's lifetime — there is no unsubscribe path
    /// because this spooler lives in the DI container alongside it.
    /// </remarks>
    public SyslogDiskSpooler(
        ISyslogListener listener,
        ILogger<SyslogDiskSpooler> logger,
        int channelCapacity = DefaultChannelCapacity,
        long segmentBytes = DefaultSegmentBytes,
        Func<string, Stream>? segmentStreamFactory = null,
        TimeSpan? idleFlushInterval = null)
    {
        ArgumentNullException.ThrowIfNull(listener);
        ArgumentNullException.ThrowIfNull(logger);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(channelCapacity);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(segmentBytes);
        // A null interval falls back to the default. Only an explicit zero or negative value is
        // rejected.
        if (idleFlushInterval is { } idleFlush && idleFlush <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(
                nameof(idleFlushInterval),
                idleFlush,
                "The idle flush interval must be positive.");
        }

        _logger = logger;
        _channelCapacity = channelCapacity;
        _segmentBytes = segmentBytes;

        // Test/tuning override only; production takes the spooling-safe
        // default. The value is captured at construction so an in-flight
        // writer loop always observes one consistent interval.
        _idleFlushInterval = idleFlushInterval ?? DefaultIdleFlushInterval;
        _segmentStreamFactory = segmentStreamFactory ?? OpenSegmentFile;
        listener.LineReceived += OnLineReceived;
    }

    /// <inheritdoc />
    public event EventHandler<SyslogSpoolCapReachedEventArgs>? SessionCapReached;

    /// <inheritdoc />
    public event EventHandler<SyslogSpoolFaultedEventArgs>? SessionFaulted;

    /// <inheritdoc />
    public bool IsActive
    {
        get
        {
            SpoolSession? session = Volatile.Read(ref _session);
            return session is not null && session.AcceptingLines;
        }
    }

    /// <summary>Directory of the active session, or <c>null</c> when idle.</summary>
    public string? ActiveDirectory
    {
        get
        {
            SpoolSession? session = Volatile.Read(ref _session);
            return session is { AcceptingLines: true } ? session.Directory : null;
        }
    }

    /// <summary>Bytes actually persisted in the active session.</summary>
    public long BytesWritten => CurrentOrLastSession?.BytesWritten ?? 0L;

    /// <summary>Lines that arrived after the cap was reached (or after a fault) and were counted, not written.</summary>
    public long DroppedLineCount => CurrentOrLastSession?.DroppedLineCount ?? 0L;

    /// <summary>Whether the active session is paused at its byte cap.</summary>
    public bool CapReached => CurrentOrLastSession?.CapReached ?? false;

    /// <summary>Number of segment files opened in the active session.</summary>
    public int SegmentCount => CurrentOrLastSession?.SegmentCount ?? 0;

    /// <summary>Cap (bytes) declared for the active session.</summary>
    public long CapBytes => CurrentOrLastSession?.CapBytes ?? 0L;

    /// <summary>Reason the session stopped on an I/O fault, or <c>null</c> if it has not faulted.</summary>
    public string? FaultedReason => CurrentOrLastSession?.FaultedReason;

    /// <summary>
    /// The current session takes priority. Once a session ends, the counters keep reporting its
    /// final values until BeginSession replaces it.
    /// </summary>
    private SpoolSession? CurrentOrLastSession =>
        Volatile.Read(ref _session) ?? Volatile.Read(ref _lastSession);

    /// <inheritdoc />
    public void BeginSession(string directory, long capBytes)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(directory);
        // Zero is accepted and means no cap, matching the started log message.
        ArgumentOutOfRangeException.ThrowIfNegative(capBytes);

        SpoolSession session;
        lock (_gate)
        {
            SpoolSession? current = Volatile.Read(ref _session);
            // A session that stopped on a fault is not AcceptingLines. It is moved to _lastSession
            // so a new session can start in its place.
            if (current is not null && current.AcceptingLines)
            {
                throw new InvalidOperationException(
                    "A spool session is already active. Call EndSessionAsync first.");
            }

            if (current is not null)
            {
                Volatile.Write(ref _lastSession, current);
                Volatile.Write(ref _session, null);
            }

            // Directory.CreateDirectory throws on failure (drive missing, path
            // transiently unreachable); the caller sees the exception.
            Directory.CreateDirectory(directory);
            session = new SpoolSession(directory, capBytes);
            // The channel and writer task are attached before the session is published.
            // OnLineReceived reads _session without the lock, so it must never see a session that
            // lacks a channel.
            session.Channel = CreateChannel(session);
            // Task.Run keeps the writer loop off the caller's thread. Its first await would
            // otherwise run synchronously inside the lock.
            session.WriterTask = Task.Run(() => RunWriterAsync(session));
            Volatile.Write(ref _session, session);
        }

        LogSpoolStarted(directory, capBytes);
    }

    /// <inheritdoc />
    public async Task EndSessionAsync()
    {
        SpoolSession? session;
        lock (_gate)
        {
            session = Volatile.Read(ref _session);
            if (session is not null)
            {
                Volatile.Write(ref _session, null);
                Volatile.Write(ref _lastSession, session);
            }
        }

        if (session is null)
        {
            // No current session: wait for the last session's writer task,
            // if any, so an earlier end is observable as complete.
            SpoolSession? last = Volatile.Read(ref _lastSession);
            if (last is not null)
            {
                await last.WriterTask.ConfigureAwait(false);
            }

            return;
        }

        // Clearing the flag first makes OnLineReceived stop queuing before the channel is
        // completed. The writer then drains only what was accepted before this point.
        session.AcceptingLines = false;
        session.Channel.Writer.TryComplete();
        // This awaits the final drain and flush. It rethrows nothing, because the writer loop
        // catches its own I/O faults.
        await session.WriterTask.ConfigureAwait(false);
        LogSpoolStopped(session.Directory, session.BytesWritten, session.SegmentCount, session.DroppedLineCount);
    }

    /// <inheritdoc />
    public async Task FlushAsync()
    {
        SpoolSession? session = Volatile.Read(ref _session);
        if (session is null)
        {
            // Callers that FlushAsync after EndSessionAsync still get the last
            // session's drain semantics so a prior end is observable as durable.
            SpoolSession? last = Volatile.Read(ref _lastSession);
            if (last is not null)
            {
                await last.WriterTask.ConfigureAwait(false);
            }

            return;
        }

        // After a fault the session stops accepting lines but stays current. Waiting for the
        // writer task then covers its drain and the marker release.
        if (!session.AcceptingLines)
        {
            await session.WriterTask.ConfigureAwait(false);
            return;
        }

        SpoolFlushMarker marker = new();
        // The marker goes through the same channel as lines so it is ordered behind them. If the
        // channel is full, the drop callback queues the marker instead and TryWrite still returns
        // true.
        if (!session.Channel.Writer.TryWrite(marker))
        {
            // TryWrite fails only once the channel is completed; the writer
            // then drains and finishes on its own.
            await session.WriterTask.ConfigureAwait(false);
            return;
        }

        // The race against WriterTask covers a writer that exits without ever reading this marker,
        // for example after a fault.
        Task completed = await Task.WhenAny(marker.Task, session.WriterTask).ConfigureAwait(false);
        if (!ReferenceEquals(completed, marker.Task))
        {
            // Defensive: the writer stopped before draining the queue (fault,
            // cancellation). Release the waiters so they are not left pending.
            CompleteDroppedMarkers(session);
            // Completion is idempotent, so this is harmless if the writer already completed the
            // marker.
            marker.Complete();
        }

        await marker.Task.ConfigureAwait(false);
    }

    /// <inheritdoc />
    public IReadOnlyList<SyslogSpoolSegmentSnapshot> SnapshotSegments()
    {
        // Falls back to the last session's folder once the session has stopped;
        // empty when the spooler has never spooled.
        SpoolSession? session = CurrentOrLastSession;
        if (session is null || !Directory.Exists(session.Directory))
        {
            return [];
        }

        string[] files;
        try
        {
            files = Directory.GetFiles(session.Directory, "spool-*.log");
        }
        catch (DirectoryNotFoundException)
        {
            // The whole folder can vanish after the Exists check; report no
            // segments.
            return [];
        }

        List<(int Index, SyslogSpoolSegmentSnapshot Snapshot)> items = new(files.Length);
        foreach (string path in files)
        {
            string name = Path.GetFileNameWithoutExtension(path);
            // The glob can match names outside this shape on some platforms, so the prefix is
            // checked again with ordinal comparison.
            if (!name.StartsWith("spool-", StringComparison.Ordinal))
            {
                continue;
            }

            // This takes everything after the prefix. For example, "spool-007" yields "007", which
            // parses to 7.
            string indexText = name["spool-".Length..];
            // NumberStyles.None rejects signs and whitespace, so only plain digit indices count as
            // segments. This accepts indices wider than three digits, such as spool-1000.
            if (!int.TryParse(indexText, NumberStyles.None, CultureInfo.InvariantCulture, out int index))
            {
                continue;
            }

            long length;
            try
            {
                length = new FileInfo(path).Length;
            }
            catch (FileNotFoundException)
            {
                // The file vanished between listing and reading its length; skip it.
                continue;
            }

            items.Add((index, new SyslogSpoolSegmentSnapshot(path, length)));
        }

        // Sorting is numeric, so spool-1000 follows spool-999 rather than coming after spool-100
        // as a string sort would.
        items.Sort(static (a, b) => a.Index.CompareTo(b.Index));
        return [.. items.Select(static s => s.Snapshot)];
    }

    /// <inheritdoc />
    /// <remarks>
    /// Completes the active session (flushing its segment) with the same
    /// end-of-session contract as <see cref="EndSessionAsync"/>. Safe to call
    /// when idle.
    /// </remarks>
    public async ValueTask DisposeAsync() => await EndSessionAsync().ConfigureAwait(false);

    private static void CompleteDroppedMarkers(SpoolSession session, long itemsRead = long.MaxValue)
    {
        while (session.DroppedMarkers.TryPeek(out var dropped) && dropped.ReleaseAt <= itemsRead
               && session.DroppedMarkers.TryDequeue(out dropped))
        {
            dropped.Marker.Complete();
        }
    }

    /// <summary>
    /// Sentinel queued after preceding lines: the writer flushes the active
    /// segment, then completes <see cref="Task"/> so <see cref="FlushAsync"/>
    /// can return.
    /// </summary>
    private sealed class SpoolFlushMarker
    {
        private readonly TaskCompletionSource _tcs =
            new(TaskCreationOptions.RunContinuationsAsynchronously);

        public Task Task => _tcs.Task;

        public void Complete() => _tcs.TrySetResult();
    }

    private static FileStream OpenSegmentFile(string path)
    {
        // Buffered writer with FileOptions.Asynchronous: the writer loop does
        // not pay one I/O roundtrip per spooled line; the buffer is written at
        // roughly buffer-sized intervals and at the explicit boundaries
        // (segment rollover, end of session, FlushAsync, idle flush). I/O
        // failures still surface as exceptions from WriteAsync/FlushAsync,
        // preserving the fault-handling contract.
        return new FileStream(
            path,
            FileMode.CreateNew,
            FileAccess.Write,
            FileShare.Read,
            DefaultChannelCapacity,
            FileOptions.Asynchronous);
    }

    private Channel<object> CreateChannel(SpoolSession session)
    {
        BoundedChannelOptions options = new(_channelCapacity)
        {
            FullMode = BoundedChannelFullMode.DropWrite,
            SingleReader = true,
            SingleWriter = false,
        };

        // DropWrite discards the newest item rather than blocking the producer
        // when the channel is full, so the syslog receive loop is never
        // back-pressured by the spooler. Dropped lines are counted via the drop
        // callback; dropped flush markers are queued so the writer can release
        // their FlushAsync waiters once it has caught up. SingleWriter is false
        // because the line handler and FlushAsync write concurrently.
        return Channel.CreateBounded<object>(options, item =>
        {
            // This callback runs on the producer's thread inside TryWrite. It has to stay cheap
            // and non-blocking because it runs on the syslog receive path.
            if (item is string)
            {
                session.IncrementDropped();
            }
            else if (item is SpoolFlushMarker marker)
            {
                // A dropped marker cannot be completed here, because the full channel still holds
                // the lines queued ahead of it. The writer releases it once it has read them all.
                session.DroppedMarkers.Enqueue((marker, session.ItemsRead + _channelCapacity));
            }
        });
    }

    private void OnLineReceived(object? sender, SyslogLineEventArgs e)
    {
        SpoolSession? session = Volatile.Read(ref _session);
        if (session is null)
        {
            return;
        }

        // A faulted session stays in _session until it is ended, so fault arrivals are counted
        // here instead of being dropped by the AcceptingLines check below.
        if (session.FaultedReason is not null)
        {
            // After a fault the session stops persisting but still counts
            // arrivals so the gap stays visible.
            session.IncrementDropped();
            return;
        }

        if (!session.AcceptingLines)
        {
            return;
        }

        // Exact raw copy of the line the syslog receive path already captured;
        // no timestamp rewriting, no header normalization.
        _ = session.Channel.Writer.TryWrite(e.Raw);
    }

    private async Task RunWriterAsync(SpoolSession session)
    {
        ChannelReader<object> reader = session.Channel.Reader;
        Stream? stream = null;
        long currentSegmentBytes = 0;

        // True once a write has happened since the last flush on the active
        // segment. Drives the idle flush so a quiet stream never leaves lines
        // stranded in the buffer.
        bool dirtySinceFlush = false;

        // The still-pending channel read. Carried across iterations so an idle
        // flush does not leave a spare WaitToReadAsync consumer pending on the
        // channel.
        Task<bool>? pendingWait = null;

        try
        {
            while (true)
            {
                // While a WaitToReadAsync is pending, the loop must not call TryRead. The pending
                // wait has to be consumed first so the single-reader channel has exactly one
                // consumer at a time.
                if (pendingWait is null
                    && reader.TryRead(out object? receivedItem))
                {
                    session.IncrementItemsRead();
                    // A marker is read only after every line queued before it. Flushing here
                    // therefore makes all of those earlier lines durable before its FlushAsync
                    // caller resumes.
                    if (receivedItem is SpoolFlushMarker partialMarker)
                    {
                        if (stream is not null)
                        {
                            await stream.FlushAsync().ConfigureAwait(false);
                        }

                        dirtySinceFlush = false;
                        partialMarker.Complete();
                    }
                    else
                    {
                        string line = (string)receivedItem;

                        if (session.CapReached)
                        {
                            // Terminal: cap stops disk writing for the whole session.
                            session.IncrementDropped();
                        }
                        else
                        {
                            // Each line is stored as its UTF-8 bytes plus one "\n", so the byte
                            // counts include the terminator. For example, the 10-character ASCII
                            // line "host: test" adds 11 bytes.
                            byte[] payload = Encoding.UTF8.GetBytes(line + "\n");

                            // A cap of 0 disables the limit. Otherwise a line that would push
                            // BytesWritten past the cap is dropped whole and never split. For
                            // example, with a cap of 100 and 95 bytes written, an 11-byte payload
                            // is dropped even though 5 bytes remain.
                            if (session.CapBytes > 0
                                && session.BytesWritten + payload.Length > session.CapBytes)
                            {
                                session.IncrementDropped();

                                // Only the first caller gets true, so the log entry and
                                // SessionCapReached fire once per session. Later lines take the
                                // CapReached branch above and are only counted.
                                if (session.TryLatchCap())
                                {
                                    LogSpoolCapReached(session.Directory, session.CapBytes);
                                    SessionCapReached?.Invoke(
                                        this,
                                        new SyslogSpoolCapReachedEventArgs(session.Directory, session.BytesWritten));
                                }
                            }
                            else
                            {
                                // Roll at line boundaries so a segment always holds whole
                                // lines. Never truncate or overwrite existing segments: if
                                // the next name already exists, OpenNextSegment skips to the
                                // next unused index.
                                if (stream is not null
                                    && currentSegmentBytes > 0
                                    && currentSegmentBytes + payload.Length > _segmentBytes)
                                {
                                    // The stream is flushed before it is disposed so a flush
                                    // failure surfaces as an exception here and faults the
                                    // session. It is then not lost inside disposal.
                                    await stream.FlushAsync().ConfigureAwait(false);
                                    await stream.DisposeAsync().ConfigureAwait(false);
                                    stream = null;
                                }

                                if (stream is null)
                                {
                                    stream = OpenNextSegment(session);
                                    currentSegmentBytes = 0;
                                }

                                await stream.WriteAsync(payload).ConfigureAwait(false);
                                currentSegmentBytes += payload.Length;
                                session.AddBytesWritten(payload.Length);
                                dirtySinceFlush = true;
                            }
                        }
                    }

                    // Markers dropped by the full channel have no queue position, so each is
                    // released once the writer has read as many items as the channel held when it
                    // was dropped. The segment is flushed first, so every line queued before a
                    // waiter's FlushAsync call is written when it resumes.
                    if (session.DroppedMarkers.TryPeek(out var dropped) && dropped.ReleaseAt <= session.ItemsRead)
                    {
                        if (stream is not null)
                        {
                            await stream.FlushAsync().ConfigureAwait(false);
                        }

                        dirtySinceFlush = false;
                        CompleteDroppedMarkers(session, session.ItemsRead);
                    }

                    continue;
                }

                // Nothing readable right now: either end of session (channel
                // completed) or waiting for more lines, which arms the idle
                // flush so a quiet session still reaches disk without relying
                // on the segment rollover.
                pendingWait ??= reader.WaitToReadAsync().AsTask();
                // A new delay is started on each idle pass. Only an arrival ends the wait early,
                // so a quiet session flushes once per interval at most.
                Task timer = Task.Delay(_idleFlushInterval);

                if (ReferenceEquals(await Task.WhenAny(pendingWait, timer).ConfigureAwait(false), pendingWait))
                {
                    // A false result means the channel is completed and fully drained, which is
                    // the normal end of the session.
                    bool hasMore = await pendingWait.ConfigureAwait(false);
                    pendingWait = null;

                    if (!hasMore)
                    {
                        break;
                    }

                    continue;
                }

                // Idle interval elapsed with no arrival. The pending wait is
                // carried into the next iteration so the channel sees at most
                // one pending consumer at a time.
                if (stream is not null && dirtySinceFlush)
                {
                    await stream.FlushAsync().ConfigureAwait(false);
                    dirtySinceFlush = false;
                    LogSpoolIdleFlush(session.Directory);
                }
            }

            // Normal session end: flush anything buffered since the last
            // flush before the segment handle is released.
            if (stream is not null)
            {
                await stream.FlushAsync().ConfigureAwait(false);
                await stream.DisposeAsync().ConfigureAwait(false);
                stream = null;
            }
        }
        catch (Exception ex) when (ex is not (StackOverflowException or OutOfMemoryException))
        {
            // FaultedReason is set before AcceptingLines is cleared. OnLineReceived can then count
            // arrivals from this point on as dropped instead of silently ignoring them.
            session.FaultedReason = ex.Message;
            session.AcceptingLines = false;

            // Best-effort drain: account for lines already queued so the
            // dropped counter and any FlushAsync waiters remain consistent
            // after the stream/disk I/O fault. Releasing markers keeps a
            // caller blocked in FlushAsync from waiting forever once the
            // writer task completes.
            session.Channel.Writer.TryComplete();
            LogSpoolIoFault(session.Directory, ex);

            List<SpoolFlushMarker> queuedMarkers = new();
            while (session.Channel.Reader.TryRead(out object? leftover))
            {
                if (leftover is string)
                {
                    session.IncrementDropped();
                }
                else if (leftover is SpoolFlushMarker marker)
                {
                    queuedMarkers.Add(marker);
                }
            }

            try
            {
                if (stream is not null)
                {
                    // Disposing a faulted stream may throw again. SafeDisposeAsync swallows that,
                    // so the handler below and the marker release still run.
                    await SafeDisposeAsync(stream).ConfigureAwait(false);
                    stream = null;
                }

                EventHandler<SyslogSpoolFaultedEventArgs>? handler = SessionFaulted;
                handler?.Invoke(
                    this,
                    new SyslogSpoolFaultedEventArgs(session.Directory, ex.Message, session.BytesWritten));
            }
            finally
            {
                // Markers are released in finally so a throwing SessionFaulted handler cannot
                // leave FlushAsync callers waiting forever.
                foreach (SpoolFlushMarker marker in queuedMarkers)
                {
                    marker.Complete();
                }
            }
        }
        finally
        {
            // This runs on every exit path. It catches markers dropped after the last loop pass,
            // including markers dropped during the fault drain.
            CompleteDroppedMarkers(session);
        }
    }

    private Stream OpenNextSegment(SpoolSession session)
    {
        // Skip indices whose name already exists on disk, so a session reusing
        // a folder never overwrites a prior session's lines. Existing segments
        // are never truncated or overwritten; the skip is logged.
        while (true)
        {
            // The index advances even when a name collides, so each attempt tries a new name and
            // the loop ends at the first free index.
            int index = session.TakeNextSegmentIndex();
            string path = Path.Combine(
                session.Directory,
                string.Create(
                    CultureInfo.InvariantCulture,
                    $"spool-{index:000}.log"));
            // The existence check and the open are separate steps. The default factory opens with
            // FileMode.CreateNew, so a file created in between makes the open throw rather than
            // overwrite it.
            if (File.Exists(path))
            {
                LogSpoolSegmentCollision(path);
                continue;
            }

            Stream stream = _segmentStreamFactory(path);
            // The segment is counted only after the factory succeeds. A failing open therefore
            // does not inflate SegmentCount.
            session.IncrementSegmentCount();
            LogSpoolSegmentOpened(path);
            return stream;
        }
    }

    private async Task SafeDisposeAsync(Stream stream)
    {
        try
        {
            await stream.DisposeAsync().ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not (StackOverflowException or OutOfMemoryException))
        {
            // Disposal of a faulted stream can throw again (e.g. the flush that
            // flips it faulted). Log and swallow so SessionFaulted still fires.
            LogSpoolDisposeFailed(ex);
        }
    }

    private sealed class SpoolSession
    {
        // Counters and flags are read from other threads while the writer task
        // and the line handler update them, so every access goes through
        // Interlocked/Volatile. CapReached is a terminal-per-session flag
        // latched via Interlocked.Exchange.
        private bool _acceptingLines;
        private long _bytesWritten;
        private long _droppedLineCount;
        private long _itemsRead;
        private int _segmentCount;
        private int _nextSegmentIndex;
        private int _capReachedFlag;
        private string? _faultedReason;

        public SpoolSession(string directory, long capBytes)
        {
            _acceptingLines = true;
            Directory = directory;
            CapBytes = capBytes;
            WriterTask = Task.CompletedTask;
            DroppedMarkers = new ConcurrentQueue<(SpoolFlushMarker Marker, long ReleaseAt)>();
        }

        public string Directory { get; }

        public long CapBytes { get; }

        public Channel<object> Channel { get; set; } = null!;

        public Task WriterTask { get; set; }

        /// <summary>
        /// Flush waiters whose marker could not be enqueued (the bounded
        /// channel's DropWrite path runs the drop callback instead of accepting
        /// the item). The writer task flushes the active segment and completes
        /// them once it has caught up, so
        /// <see cref="SyslogDiskSpooler.FlushAsync"/> is never left pending.
        /// </summary>
        public ConcurrentQueue<(SpoolFlushMarker Marker, long ReleaseAt)> DroppedMarkers { get; }

        public bool AcceptingLines
        {
            get => Volatile.Read(ref _acceptingLines);
            set => Volatile.Write(ref _acceptingLines, value);
        }

        public long BytesWritten => Interlocked.Read(ref _bytesWritten);

        public long DroppedLineCount => Interlocked.Read(ref _droppedLineCount);

        /// <summary>Items, lines and markers alike, the writer has taken from the channel.</summary>
        public long ItemsRead => Interlocked.Read(ref _itemsRead);

        public bool CapReached => Volatile.Read(ref _capReachedFlag) == 1;

        public int SegmentCount => Volatile.Read(ref _segmentCount);

        public string? FaultedReason
        {
            get => Volatile.Read(ref _faultedReason);
            set => Volatile.Write(ref _faultedReason, value);
        }

        public void AddBytesWritten(long count) => Interlocked.Add(ref _bytesWritten, count);

        public void IncrementDropped() => Interlocked.Increment(ref _droppedLineCount);

        public void IncrementItemsRead() => Interlocked.Increment(ref _itemsRead);

        /// <summary>True on the first call; reports the cap exactly once.</summary>
        public bool TryLatchCap() => Interlocked.Exchange(ref _capReachedFlag, 1) == 0;

        public void IncrementSegmentCount() => Interlocked.Increment(ref _segmentCount);

        /// <summary>Atomically takes the next segment index.</summary>
        public int TakeNextSegmentIndex() => Interlocked.Increment(ref _nextSegmentIndex) - 1;
    }

    [LoggerMessage(EventId = 1, Level = LogLevel.Information, Message = "Syslog disk spool session started in {Directory} (cap {CapBytes} bytes; 0 = unlimited)")]
    private partial void LogSpoolStarted(string directory, long capBytes);

    [LoggerMessage(EventId = 2, Level = LogLevel.Information, Message = "Syslog disk spool session stopped in {Directory}: {BytesWritten} bytes across {SegmentCount} segment(s), {DroppedLineCount} line(s) dropped")]
    private partial void LogSpoolStopped(string directory, long bytesWritten, int segmentCount, long droppedLineCount);

    [LoggerMessage(EventId = 3, Level = LogLevel.Warning, Message = "Syslog disk spool cap reached in {Directory} ({CapBytes} bytes): disk writing stopped; arrivals are counted as dropped")]
    private partial void LogSpoolCapReached(string directory, long capBytes);

    [LoggerMessage(EventId = 4, Level = LogLevel.Error, Message = "Syslog disk spool I/O fault in {Directory} — session stopped; segments written so far remain on disk")]
    private partial void LogSpoolIoFault(string directory, Exception ex);

    [LoggerMessage(EventId = 5, Level = LogLevel.Debug, Message = "Syslog disk spool segment opened: {Path}")]
    private partial void LogSpoolSegmentOpened(string path);

    [LoggerMessage(EventId = 6, Level = LogLevel.Warning, Message = "Syslog disk spool could not close its segment stream after a fault")]
    private partial void LogSpoolDisposeFailed(Exception ex);

    [LoggerMessage(EventId = 7, Level = LogLevel.Debug, Message = "Syslog disk spool idle flush in {Directory}")]
    private partial void LogSpoolIdleFlush(string directory);

    [LoggerMessage(EventId = 8, Level = LogLevel.Warning, Message = "Syslog disk spool segment name collision at {Path} — skipping to the next index (existing data is never truncated)")]
    private partial void LogSpoolSegmentCollision(string path);
}
