using Garneno.Core.Models;
using NodaTime;

namespace Garneno.Core.EventLogs;

/// <summary>What an event source is: a live OS channel, an installed app's log file, or an exported log file.</summary>
public enum EventSourceKind
{
    OsChannel,
    AppLog,
    ExportedFile,
}

/// <summary>Whether a source can be read; the second names are the same states as other callers spell them.</summary>
public enum AccessState
{
    Full,
    NeedsElevation,
    NotPresent,

    Accessible = Full,
    Available = Full,
    Readable = Full,
    Permissible = Full,
    AccessDenied = NeedsElevation,
    Denied = NeedsElevation,
    NoPermission = NeedsElevation,
    Unreadable = NeedsElevation,
}

/// <summary>One readable (or not) event source found by discovery.</summary>
public sealed record EventSourceDescriptor(
    string Id,
    string DisplayName,
    EventSourceKind Kind,
    AccessState Access,
    string? AccessReason,
    bool RequiresElevation,
    long? ApproxRecordCount);

/// <summary>Discovery progress: probes completed of the total, and the channel being probed.</summary>
public sealed record EventSourceDiscoveryProgress(int Completed, int Total, string? CurrentChannel = null)
{
    public string? Current => CurrentChannel;

    public string? Channel => CurrentChannel;
}

/// <summary>Read progress: records read of the estimated total (0 when unknown) in one channel.</summary>
public sealed record EventSourceReadProgress(int Completed, int Total, string CurrentChannelName);

/// <summary>The relative ranges the OS event-log wizard offers.</summary>
public enum EventWindowPreset
{
    Last15Minutes,
    LastHour,
    Last6Hours,
    Last24Hours,
    Last7Days,
}

/// <summary>A half-open UTC time range [Start, End) of events to read.</summary>
public sealed record EventTimeWindow(Instant Start, Instant End)
{
    public DateTimeOffset StartUtc => Start.ToDateTimeOffset();

    public DateTimeOffset EndUtc => End.ToDateTimeOffset();

    /// <summary>The preset's range ending now.</summary>
    public static EventTimeWindow FromPreset(EventWindowPreset preset, TimeProvider clock)
    {
        ArgumentNullException.ThrowIfNull(clock);
        var end = Instant.FromDateTimeOffset(clock.GetUtcNow());
        var length = preset switch
        {
            EventWindowPreset.Last15Minutes => Duration.FromMinutes(15),
            EventWindowPreset.LastHour => Duration.FromHours(1),
            EventWindowPreset.Last6Hours => Duration.FromHours(6),
            EventWindowPreset.Last24Hours => Duration.FromHours(24),
            EventWindowPreset.Last7Days => Duration.FromDays(7),
            _ => throw new ArgumentOutOfRangeException(nameof(preset), preset, null),
        };
        return new EventTimeWindow(end - length, end);
    }

    /// <summary>A user-chosen range; the start must come before the end.</summary>
    public static EventTimeWindow Custom(DateTimeOffset startUtc, DateTimeOffset endUtc)
    {
        if (startUtc >= endUtc)
            throw new ArgumentException("The start of the range must be before its end.", nameof(startUtc));
        return new EventTimeWindow(Instant.FromDateTimeOffset(startUtc), Instant.FromDateTimeOffset(endUtc));
    }

    public string StartIso8601Utc() => StartUtc.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ssZ", System.Globalization.CultureInfo.InvariantCulture);

    public string EndIso8601Utc() => EndUtc.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ssZ", System.Globalization.CultureInfo.InvariantCulture);
}

/// <summary>An OS event-log surface: discovers its sources and reads one over a time window.</summary>
public interface IEventLogSource
{
    bool IsSupportedOnThisOs { get; }

    bool Owns(EventSourceDescriptor descriptor);

    Task<IReadOnlyList<EventSourceDescriptor>> DiscoverAsync(
        IProgress<EventSourceDiscoveryProgress>? progress = null,
        CancellationToken ct = default);

    IAsyncEnumerable<LogLine> ReadAsync(
        EventSourceDescriptor source,
        EventTimeWindow window,
        Guid sourceId,
        IProgress<EventSourceReadProgress>? progress = null,
        CancellationToken ct = default);
}

/// <summary>Whether this process runs elevated, and how to relaunch it so.</summary>
public interface IPrivilegeService
{
    bool IsElevated { get; }

    string ElevationHintForOs { get; }
}

/// <summary>The exit code of a finished child process.</summary>
public sealed record ProcessResult(int ExitCode);

/// <summary>Runs a command-line tool.</summary>
public interface IProcessRunner
{
    /// <summary>Runs the tool to completion, discarding its output.</summary>
    Task<ProcessResult> RunAsync(string fileName, IReadOnlyList<string> arguments, CancellationToken ct);

    /// <summary>Streams the tool's standard output line by line while it runs.</summary>
    IAsyncEnumerable<string> StreamLinesAsync(string fileName, IReadOnlyList<string> arguments, CancellationToken ct);
}

/// <summary>The kind of a Windows event channel.</summary>
public enum EventChannelKind
{
    Administrative,
    Operational,
    Analytic,
    Debug,
}

/// <summary>One channel the Windows Event Log service knows.</summary>
public sealed record EventChannelInfo(string Name, EventChannelKind Kind, bool IsEnabled);

/// <summary>One Windows event record.</summary>
public sealed record WindowsEventRecord(
    DateTime? TimeCreatedUtc,
    int EventId,
    string? ProviderName,
    byte? Level,
    string? LevelDisplayName,
    string? Message);

/// <summary>The Windows Event Log API calls the Windows source makes.</summary>
public interface IWindowsEventLogApi
{
    /// <summary>The classic channels, in the order they are listed first.</summary>
    IReadOnlyList<string> KnownChannelNames();

    IReadOnlyList<EventChannelInfo> EnumerateChannels();

    Task<WindowsChannelProbe> ProbeChannelAsync(string channelName, CancellationToken cancellationToken);

    IAsyncEnumerable<WindowsEventRecord> ReadChannelAsync(string channelName, EventTimeWindow window, CancellationToken cancellationToken);
}
