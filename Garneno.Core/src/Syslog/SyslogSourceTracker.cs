namespace Garneno.Core.Syslog;

/// <summary>
/// Tallies which hosts are sending syslog by aggregating <see cref="ISyslogListener.LineReceived"/>
/// into one <see cref="SyslogSourceStat"/> per sender address.
/// </summary>
/// <remarks>
/// Counts lines, not distinct connections: a TCP sender that keeps one connection open
/// for any length of time still accumulates under the same address with no new sign-on recorded.
/// A line whose sender could not be established is binned under <see cref="UnknownAddressKey"/>.
/// </remarks>
public sealed class SyslogSourceTracker : ISyslogSourceTracker
{
    /// <summary>The key a line is binned under when its sender address could not be established.</summary>
    public const string UnknownAddressKey = "unknown";

    /// <summary>
    /// Cap on distinct sender addresses. A sender spoofing a fresh source address per message would
    /// otherwise grow the dictionary — and every snapshot list built from it — without bound; once
    /// the cap is reached, lines from unseen addresses are still delivered to the application log
    /// but no longer tallied.
    /// </summary>
    public const int MaxTrackedSources = 10000;

    private readonly TimeProvider _timeProvider;
    private long _overflowedLineCount;

    // The listener raises LineReceived concurrently from its receive loops; UDP datagrams and TCP
    // lines arrive over separate sockets, and every active TCP connection is parsed on its own
    // task. Single lock; the UI thread reads via Snapshot.
    private readonly Lock _gate = new();
    private readonly Dictionary<string, MutableStat> _stats = new(StringComparer.Ordinal);

    /// <summary>
    /// Subscribes to <paramref name="listener"/>. The handler is never removed (it holds only
    /// <c>this</c>).
    /// </summary>
    public SyslogSourceTracker(ISyslogListener listener, TimeProvider timeProvider)
    {
        ArgumentNullException.ThrowIfNull(listener);
        ArgumentNullException.ThrowIfNull(timeProvider);
        _timeProvider = timeProvider;
        // The listener's delegate references this tracker, so the tracker stays reachable for as
        // long as the listener does.
        listener.LineReceived += OnLineReceived;
    }

    /// <inheritdoc />
    public int TotalSources
    {
        get
        {
            using Lock.Scope _ = _gate.EnterScope();
            return _stats.Count;
        }
    }

    /// <inheritdoc />
    public long OverflowedLineCount
    {
        get
        {
            using Lock.Scope _ = _gate.EnterScope();
            return _overflowedLineCount;
        }
    }

    /// <inheritdoc />
    /// <remarks>
    /// Ordered by <see cref="SyslogSourceStat.FirstSeenUtc"/>, earliest first, with
    /// <see cref="SyslogSourceStat.Address"/> (ordinal) as the tiebreak.
    /// </remarks>
    public IReadOnlyList<SyslogSourceStat> Snapshot()
    {
        using Lock.Scope _ = _gate.EnterScope();

        List<SyslogSourceStat> snapshot = new(_stats.Count);
        foreach ((string address, MutableStat stat) in _stats)
        {
            snapshot.Add(new SyslogSourceStat(
                address, stat.Count, stat.FirstSeenUtc, stat.LastSeenUtc, stat.LastTransport));
        }

        // Dictionary enumeration order is not guaranteed, and lines can share a timestamp, so the
        // ordinal tiebreak keeps rows from reordering between refreshes.
        snapshot.Sort(static (a, b) =>
        {
            int firstSeen = a.FirstSeenUtc.CompareTo(b.FirstSeenUtc);
            return firstSeen != 0 ? firstSeen : string.CompareOrdinal(a.Address, b.Address);
        });

        return snapshot;
    }

    /// <inheritdoc />
    public void Reset()
    {
        using Lock.Scope _ = _gate.EnterScope();
        // Clearing the dictionary also frees the cap, so previously refused addresses are tallied
        // again from their next line.
        _stats.Clear();
        _overflowedLineCount = 0;
    }

    private void OnLineReceived(object? sender, SyslogLineEventArgs e)
    {
        string address = e.RemoteAddress?.ToString() ?? UnknownAddressKey;
        // The clock is read before taking the lock, so two concurrent lines can enter in the
        // opposite order to their timestamps; LastSeenUtc is the time of whichever line locked
        // last, not necessarily the latest.
        DateTimeOffset now = _timeProvider.GetUtcNow();

        using Lock.Scope _ = _gate.EnterScope();

        // Known addresses keep updating after the cap is reached; only addresses not yet tallied
        // are turned away.
        if (_stats.TryGetValue(address, out MutableStat? existing))
        {
            existing.Count++;
            existing.LastSeenUtc = now;
            existing.LastTransport = e.Transport;
        }
        else if (_stats.Count >= MaxTrackedSources)
        {
            // Counts refused lines, not refused addresses: one new sender sending 50 lines past
            // the cap adds 50 here.
            _overflowedLineCount++;
        }
        else
        {
            _stats.Add(address, new MutableStat
            {
                Count = 1,
                FirstSeenUtc = now,
                LastSeenUtc = now,
                LastTransport = e.Transport,
            });
        }
    }

    /// <summary>Mutable accumulator, kept private so <see cref="SyslogSourceStat"/> stays an immutable snapshot row.</summary>
    private sealed class MutableStat
    {
        /// <remarks>
        /// Per-address, not process-wide: a long-running busy source past about two billion lines
        /// would overflow <see cref="int.MaxValue"/> without the 64-bit width.
        /// </remarks>
        public long Count { get; set; }

        /// <summary>
        /// Set only when the entry is created, so later lines never move it.
        /// </summary>
        public DateTimeOffset FirstSeenUtc { get; init; }

        public DateTimeOffset LastSeenUtc { get; set; }

        public SyslogTransport LastTransport { get; set; }
    }
}
