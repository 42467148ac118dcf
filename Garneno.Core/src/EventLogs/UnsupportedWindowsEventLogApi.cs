/*
 * Lets non-Windows hosts use IWindowsEventLogApi without platform checks: every member returns
 * empty or not-present results.
 */
namespace Garneno.Core.EventLogs;

/// <summary>Windows Event Log API stub for non-Windows platforms — returns empty results so callers can probe without platform checks.</summary>
public sealed class UnsupportedWindowsEventLogApi : IWindowsEventLogApi
{
    public IReadOnlyList<string> KnownChannelNames() => Array.Empty<string>();
    public IReadOnlyList<EventChannelInfo> EnumerateChannels() => Array.Empty<EventChannelInfo>();
    /// <summary>
    /// Returns a null count with no elevation flag because the channel is absent, not merely
    /// restricted.
    /// </summary>
    public Task<WindowsChannelProbe> ProbeChannelAsync(string channelName, CancellationToken cancellationToken) =>
        Task.FromResult(new WindowsChannelProbe(AccessState.NotPresent, "Windows Event Log is not available on this platform.", false, null));
    public async IAsyncEnumerable<WindowsEventRecord> ReadChannelAsync(string channelName,
        EventTimeWindow window,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // Needed so the method compiles as an async iterator; the stream ends without yielding any
        // record.
        await Task.CompletedTask.ConfigureAwait(false);
        yield break;
    }
}

/// <summary>
/// ApproxRecordCount is null when no count is known, as in the stub probe.
/// </summary>
public sealed record WindowsChannelProbe(AccessState Access, string? AccessReason, bool RequiresElevation, long? ApproxRecordCount);
