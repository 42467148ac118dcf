using System.Collections.Immutable;
using System.Globalization;
using Garneno.Core.Models;

using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;

namespace Garneno.Core.EventLogs;

/// <summary>Windows Event Log <see cref="IEventLogSource"/>. Channel/record acquisition is delegated to an
/// <see cref="IWindowsEventLogApi"/> so discovery/read/access states are unit-testable without the OS.
/// Non-Windows: <c>IsSupportedOnThisOs</c> false → empty discovery, no OS calls, no exceptions.
/// <see cref="DiscoverAsync"/> runs each per-channel probe in a bounded parallel loop with a short timeout: a channel that doesn't
/// respond within budget is reported <see cref="AccessState.AccessDenied"/> (unknown, not silently hidden) and discovery continues
/// with the rest.</summary>
public sealed partial class WindowsEventLogSource : IEventLogSource
{
    /// <summary>Default per-channel probe timeout for discovery. A channel that doesn't answer within it is marked unknown so the list
    /// still returns promptly.</summary>
    internal static readonly TimeSpan DefaultChannelProbeTimeout = TimeSpan.FromSeconds(2);

    /// <summary>Cap on the parallelism of the per-channel probes in <see cref="DiscoverAsync"/>.</summary>
    private const int MaxProbeParallelism = 8;

    /// <summary>Cap on the number of <c>EventSourceReadProgress.Report</c> calls per <see cref="ReadAsync"/>, so a busy log doesn't
    /// flood the progress sink. The progress stride is derived from the discovered record-count estimate; for an unknown total, a
    /// fixed fallback stride keeps the report count bounded.</summary>
    private const int MaxReadProgressReports = 200;
    private const int UnknownTotalReportStride = 1000;

    private readonly IWindowsEventLogApi _api;
    private readonly ILogger<WindowsEventLogSource> _logger;
    private readonly TimeSpan _channelTimeout;
    private readonly TimeProvider _timeProvider;

    public WindowsEventLogSource(IWindowsEventLogApi api, TimeSpan? channelTimeout = null, ILogger<WindowsEventLogSource>? logger = null, TimeProvider? timeProvider = null)
    {
        ArgumentNullException.ThrowIfNull(api);
        _api = api;
        _channelTimeout = channelTimeout ?? DefaultChannelProbeTimeout;
        _logger = logger ?? NullLogger<WindowsEventLogSource>.Instance;
        _timeProvider = timeProvider ?? TimeProvider.System;
    }

    public bool IsSupportedOnThisOs => OperatingSystem.IsWindows();

    public bool Owns(EventSourceDescriptor descriptor)
    {
        ArgumentNullException.ThrowIfNull(descriptor);
        return IsSupportedOnThisOs && descriptor.Kind == EventSourceKind.OsChannel;
    }

    /// <summary>Full channel discovery. Builds the probe set once, then probes each channel (<c>IWindowsEventLogApi.ProbeChannelAsync</c>)
    /// in a bounded parallel loop, each probe under <see cref="_channelTimeout"/>. A probe that times out yields a transient
    /// <see cref="AccessState.AccessDenied"/> for that channel; channels reported <see cref="AccessState.NotPresent"/> are left out.</summary>
    public async Task<IReadOnlyList<EventSourceDescriptor>> DiscoverAsync(IProgress<EventSourceDiscoveryProgress>? progress = null, CancellationToken ct = default)
    {
        if (!IsSupportedOnThisOs) return Array.Empty<EventSourceDescriptor>();
        // Merge the OS enumeration with the known-channel list, so a known channel the enumeration doesn't list is still probed.
        var probeSet = BuildProbeSet(_api.EnumerateChannels());
        int total = probeSet.Count;
        progress?.Report(new EventSourceDiscoveryProgress(0, total));

        // Preserve probe-set order across the parallel tasks (keeping order stable keeps the raw output deterministic).
        var slots = new EventSourceDescriptor?[total];
        int completed = 0;
        await Parallel.ForEachAsync(Enumerable.Range(0, total),
            new ParallelOptions { MaxDegreeOfParallelism = MaxProbeParallelism, CancellationToken = ct },
            async (index, token) =>
            {
                string channel = probeSet[index];
                // This report can show a completed count that lags the other parallel probes. It
                // only names the channel in flight and is not an exact tally.
                progress?.Report(new EventSourceDiscoveryProgress(Volatile.Read(ref completed), total, CurrentChannel: channel));
                var probe = await ProbeWithTimeoutAsync(channel, token).ConfigureAwait(false);
                // Counted before the NotPresent check, so dropped channels still advance progress
                // toward total.
                Interlocked.Increment(ref completed);
                if (probe.Access == AccessState.NotPresent) return; // → not reported.
                slots[index] = new EventSourceDescriptor(
                    channel, $"Windows {channel} log", EventSourceKind.OsChannel,
                    probe.Access, probe.AccessReason, probe.RequiresElevation, probe.ApproxRecordCount);
            }).ConfigureAwait(false);
        // The final report always shows total/total, even when some channels were not listed, so a
        // progress bar reaches its end.
        progress?.Report(new EventSourceDiscoveryProgress(total, total));
        var result = new List<EventSourceDescriptor>(total);
        foreach (var d in slots) if (d is not null) result.Add(d);
        return result;
    }

    /// <summary>Probes one channel under a timeout. On timeout the channel is returned as <see cref="AccessState.AccessDenied"/>
    /// with a diagnostic reason (kept visible in discovery rather than silently dropped), and the caller's discovery continues with
    /// the rest. Cancellation by the caller's token is not swallowed.</summary>
    private async Task<WindowsChannelProbe> ProbeWithTimeoutAsync(string channel, CancellationToken ct)
    {
        // The timeout runs on the injected TimeProvider, so tests can advance a fake clock to
        // force a timeout without waiting two real seconds.
        using var timeoutSource = new CancellationTokenSource(_channelTimeout, _timeProvider);
        // The linked token cancels on either the caller's token or this probe's budget. Both
        // sources are disposed per probe, so a timer never outlives its channel.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, timeoutSource.Token);
        try
        {
            return await _api.ProbeChannelAsync(channel, linked.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (linked.IsCancellationRequested && !ct.IsCancellationRequested)
        {
            LogChannelProbeTimedOut(channel, _channelTimeout.TotalMilliseconds);
            return new WindowsChannelProbe(
                AccessState.AccessDenied,
                string.Create(CultureInfo.InvariantCulture, $"Probe timed out (>{_channelTimeout.TotalMilliseconds:F0}ms) — channel was unresponsive"),
                false, null);
        }
    }

    [LoggerMessage(EventId = 1, Level = LogLevel.Warning, Message = "Event-log probe of channel '{Channel}' timed out (>{TimeoutMs:F0}ms) — channel marked AccessDenied; discovery continues.")]
    private partial void LogChannelProbeTimedOut(string channel, double timeoutMs);

    /// <summary>Merges the enabled administrative/operational channels the OS enumeration found with the known channel names: a known
    /// channel the enumeration does not list is still probed. With an empty enumeration only the known channels are probed. Known
    /// channels come first.</summary>
    internal IReadOnlyList<string> BuildProbeSet(IReadOnlyList<EventChannelInfo> all)
    {
        var classicOrder = _api.KnownChannelNames();
        // With no enumeration the known names are still passed through SortClassicFirst, which
        // drops case-insensitive duplicates in the known list.
        if (all.Count == 0) return SortClassicFirst(classicOrder, classicOrder);

        // Names are compared case-insensitively, so "Application" from the OS and "application"
        // from the known list collapse into one probe.
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var ch in all)
            if (ch.IsEnabled && (ch.Kind == EventChannelKind.Administrative || ch.Kind == EventChannelKind.Operational))
                names.Add(ch.Name);
        // Known channels are added without the enabled/kind filter, so they are probed even if the
        // enumeration lists them as disabled or of another kind.
        foreach (var c in classicOrder) names.Add(c);

        return SortClassicFirst(names, classicOrder);
    }

    /// <summary>Outputs <paramref name="classicOrder"/> entries that are present in <paramref name="names"/> first (in their declared
    /// order), then the remaining names in case-insensitive order.</summary>
    private static List<string> SortClassicFirst(IEnumerable<string> names, IReadOnlyList<string> classicOrder)
    {
        var remaining = new HashSet<string>(names, StringComparer.OrdinalIgnoreCase);
        var result = new List<string>();
        // Remove returns false for a name already taken, so each known channel appears once, in
        // its declared position.
        foreach (var c in classicOrder) if (remaining.Remove(c)) result.Add(c);
        // The remaining channels are sorted so the order does not depend on HashSet iteration
        // order.
        result.AddRange(remaining.Order(StringComparer.OrdinalIgnoreCase));
        return result;
    }

    /// <summary>
    /// Arguments are checked here, outside the iterator, so null arguments throw on call rather
    /// than on first enumeration.
    /// </summary>
    public IAsyncEnumerable<LogLine> ReadAsync(EventSourceDescriptor source, EventTimeWindow window,
        Guid sourceId, IProgress<EventSourceReadProgress>? progress = null, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(window);
        return ReadCoreAsync(source, window, sourceId, progress, ct);
    }

    /// <summary>Clamps a running line count to <see cref="int.MaxValue"/> for the <see cref="int"/> progress counters.</summary>
    private static int ClampCount(long lineNumber) => (int)Math.Min(lineNumber, int.MaxValue);

    private async IAsyncEnumerable<LogLine> ReadCoreAsync(EventSourceDescriptor source, EventTimeWindow window,
        Guid sourceId, IProgress<EventSourceReadProgress>? progress, [EnumeratorCancellation] CancellationToken ct)
    {
        if (!IsSupportedOnThisOs) yield break;
        // Counts above int.MaxValue are clamped, and a null or non-positive count becomes 0,
        // meaning the total is unknown.
        int totalEstimate = source.ApproxRecordCount is { } c && c > 0 ? (int)Math.Min(c, int.MaxValue) : 0;
        // Example: an estimate of 50,000 gives a stride of 250, which is about 200 reports. An
        // estimate under 200 gives stride 1. An unknown total reports every 1000 lines.
        int progressStride = totalEstimate > 0
            ? Math.Max(1, totalEstimate / MaxReadProgressReports)
            : UnknownTotalReportStride;
        progress?.Report(new EventSourceReadProgress(0, totalEstimate, source.DisplayName));
        long lineNumber = 0;
        await foreach (var record in _api.ReadChannelAsync(source.Id, window, ct).ConfigureAwait(false))
        {
            // This checks cancellation on every record, even if the API's enumerator yields
            // buffered records without checking the token.
            ct.ThrowIfCancellationRequested();
            // Line numbers are 1-based and count only records inside the window. They are long, so
            // a very large log cannot overflow them; ClampCount limits them only for progress.
            lineNumber++;
            if (lineNumber % progressStride == 0)
                progress?.Report(new EventSourceReadProgress(ClampCount(lineNumber), totalEstimate, source.DisplayName));
            yield return MapRecord(record, sourceId, lineNumber);
        }
        // The final report gives the exact count read, which may differ from the estimate.
        progress?.Report(new EventSourceReadProgress(ClampCount(lineNumber), totalEstimate, source.DisplayName));
    }

    internal static LogLine MapRecord(WindowsEventRecord record, Guid sourceId, long lineNumber)
    {
        // A missing creation time gives an empty timestamp, so Raw then begins with a space, and
        // Instant is null.
        string timestamp = record.TimeCreatedUtc?.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture) ?? string.Empty;
        string eventId = record.EventId.ToString(CultureInfo.InvariantCulture);
        string message = string.Create(CultureInfo.InvariantCulture,
            $"{timestamp} EventID={eventId} Provider={record.ProviderName} Level={record.LevelDisplayName} {record.Message}");
        var typed = record.TimeCreatedUtc?.ToUniversalTime();
        return new LogLine(
            new LineRef(sourceId, lineNumber),
            Text: message,
            TimestampUtc: typed,
            TimestampRaw: timestamp,
            Severity: MapLevel(record.Level));
    }

    /// <summary>
    /// Levels 1–5 are the standard Windows event levels. 0 (LogAlways) and any other value have no
    /// severity.
    /// </summary>
    internal static Severity? MapLevel(byte? level) => level switch
    {
        1 => Severity.Critical,
        2 => Severity.Error,
        3 => Severity.Warn,
        4 => Severity.Info,
        5 => Severity.Debug,
        _ => null,
    };
}
