using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;

namespace Garneno.Core.EventLogs;

/// <summary>The Windows Event Log API through <c>System.Diagnostics.Eventing.Reader</c>.</summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsEventLogApi : IWindowsEventLogApi
{
    private static readonly string[] ClassicChannels = ["Application", "System", "Security", "Setup"];

    public IReadOnlyList<string> KnownChannelNames() => ClassicChannels;

    public IReadOnlyList<EventChannelInfo> EnumerateChannels()
    {
        var channels = new List<EventChannelInfo>();
        using var session = new EventLogSession();
        foreach (var name in session.GetLogNames())
        {
            try
            {
                using var config = new EventLogConfiguration(name, session);
                var kind = config.LogType switch
                {
                    EventLogType.Administrative => EventChannelKind.Administrative,
                    EventLogType.Operational => EventChannelKind.Operational,
                    EventLogType.Analytical => EventChannelKind.Analytic,
                    _ => EventChannelKind.Debug,
                };
                channels.Add(new EventChannelInfo(name, kind, config.IsEnabled));
            }
            catch (Exception ex) when (ex is EventLogException or UnauthorizedAccessException)
            {
                // A channel whose configuration cannot be read is left out of the list.
            }
        }

        return channels;
    }

    public Task<WindowsChannelProbe> ProbeChannelAsync(string channelName, CancellationToken cancellationToken) => Task.Run(() =>
    {
        try
        {
            using var session = new EventLogSession();
            var info = session.GetLogInformation(channelName, PathType.LogName);
            // Reading one record proves the channel is readable, not only listed.
            using (var reader = new EventLogReader(new EventLogQuery(channelName, PathType.LogName) { ReverseDirection = true }))
            {
                reader.ReadEvent()?.Dispose();
            }

            return new WindowsChannelProbe(AccessState.Full, null, false, info.RecordCount);
        }
        catch (EventLogNotFoundException)
        {
            return new WindowsChannelProbe(AccessState.NotPresent, null, false, null);
        }
        catch (UnauthorizedAccessException)
        {
            return new WindowsChannelProbe(AccessState.NeedsElevation, "Access denied — relaunch Garneno as administrator.", true, null);
        }
        catch (EventLogException ex)
        {
            return new WindowsChannelProbe(AccessState.NeedsElevation, ex.Message, false, null);
        }
    }, cancellationToken);

    public async IAsyncEnumerable<WindowsEventRecord> ReadChannelAsync(
        string channelName,
        EventTimeWindow window,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        string start = window.StartUtc.UtcDateTime.ToString("o", CultureInfo.InvariantCulture);
        string end = window.EndUtc.UtcDateTime.ToString("o", CultureInfo.InvariantCulture);
        var query = new EventLogQuery(channelName, PathType.LogName,
            $"*[System[TimeCreated[@SystemTime>='{start}' and @SystemTime<'{end}']]]");
        using var reader = new EventLogReader(query);
        await Task.Yield();
        while (!cancellationToken.IsCancellationRequested)
        {
            using var record = reader.ReadEvent();
            if (record is null)
                yield break;
            yield return new WindowsEventRecord(
                record.TimeCreated?.ToUniversalTime(),
                record.Id,
                record.ProviderName,
                record.Level,
                TryRead(() => record.LevelDisplayName),
                TryRead(record.FormatDescription));
        }

        cancellationToken.ThrowIfCancellationRequested();
    }

    /// <summary>Provider metadata may be missing on this machine; the record is still read without it.</summary>
    private static string? TryRead(Func<string?> read)
    {
        try
        {
            return read();
        }
        catch (Exception ex) when (ex is EventLogException or InvalidOperationException)
        {
            return null;
        }
    }
}
