using System.Runtime.CompilerServices;
using Garneno.Core.Models;
using Garneno.Core.Parsing;

namespace Garneno.Core.EventLogs;

/// <summary>
/// Reads exported event-log files (.evtx; descriptors of kind <see cref="EventSourceKind.ExportedFile"/>,
/// whose Id is the file path) through <see cref="EvtxParser"/>, keeping the events inside the
/// window; every other descriptor goes to this machine's own event-log surface.
/// </summary>
public sealed class ExportedEvtxEventLogSource : IEventLogSource
{
    private readonly IEventLogSource _osSource;

    public ExportedEvtxEventLogSource(IEventLogSource osSource)
    {
        ArgumentNullException.ThrowIfNull(osSource);
        _osSource = osSource;
    }

    /// <summary>The descriptor of an exported file the user picked.</summary>
    public static EventSourceDescriptor CreateDescriptor(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        var fullPath = Path.GetFullPath(path);
        var exists = File.Exists(fullPath);
        return new EventSourceDescriptor(
            fullPath,
            Path.GetFileName(fullPath),
            EventSourceKind.ExportedFile,
            exists ? AccessState.Full : AccessState.NotPresent,
            exists ? null : "File not found.",
            RequiresElevation: false,
            ApproxRecordCount: null);
    }

    public bool IsSupportedOnThisOs => _osSource.IsSupportedOnThisOs;

    public bool Owns(EventSourceDescriptor descriptor) =>
        descriptor.Kind == EventSourceKind.ExportedFile || _osSource.Owns(descriptor);

    public Task<IReadOnlyList<EventSourceDescriptor>> DiscoverAsync(
        IProgress<EventSourceDiscoveryProgress>? progress = null,
        CancellationToken ct = default) => _osSource.DiscoverAsync(progress, ct);

    public IAsyncEnumerable<LogLine> ReadAsync(
        EventSourceDescriptor source,
        EventTimeWindow window,
        Guid sourceId,
        IProgress<EventSourceReadProgress>? progress = null,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(source);
        return source.Kind == EventSourceKind.ExportedFile
            ? ReadExportedAsync(source, window, sourceId, progress, ct)
            : _osSource.ReadAsync(source, window, sourceId, progress, ct);
    }

    private static async IAsyncEnumerable<LogLine> ReadExportedAsync(
        EventSourceDescriptor source,
        EventTimeWindow window,
        Guid sourceId,
        IProgress<EventSourceReadProgress>? progress,
        [EnumeratorCancellation] CancellationToken ct)
    {
        var read = 0;
        await foreach (var line in new EvtxParser().ParseAsync(source.Id, sourceId, ct).ConfigureAwait(false))
        {
            progress?.Report(new EventSourceReadProgress(++read, 0, source.DisplayName));
            if (line.TimestampUtc is { } at && (at < window.StartUtc || at >= window.EndUtc))
            {
                continue;
            }

            yield return line;
        }
    }
}
