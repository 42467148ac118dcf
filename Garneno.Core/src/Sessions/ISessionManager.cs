using Garneno.Core.Analysis;
using Garneno.Core.EventLogs;
using Garneno.Core.Models;

namespace Garneno.Core.Sessions;

/// <summary>
/// The session: the sources loaded into it and all their lines, and the context built from them.
/// Loads detect each file's format, parse it, mine templates and entities and rebuild the context;
/// each returns the context of the whole session.
/// </summary>
public interface ISessionManager
{
    IReadOnlyList<LogSource> Sources { get; }

    IReadOnlyList<LogLine> Lines { get; }

    Task<SessionContext> LoadFileAsync(string path, IProgress<LoadProgress>? progress = null,
        SourceOrigin origin = SourceOrigin.Unknown, CancellationToken cancellationToken = default);

    /// <summary>
    /// Loads several files; a file that fails is reported in <see cref="FileBatchLoadResult.Failures"/>
    /// and the others still load.
    /// </summary>
    Task<FileBatchLoadResult> LoadFilesAsync(IReadOnlyList<string> paths,
        Func<string, IProgress<LoadProgress>?> progressFor, LoadProvenance? provenance, int? maxParallelism,
        CancellationToken cancellationToken = default);

    /// <summary>Loads lines that come from a live stream (OS event channels, synthesized dump events) as one source.</summary>
    Task<EventStreamLoadResult> LoadEventStreamAsync(string displayName, string tag, IAsyncEnumerable<LogLine> eventStream,
        EventTimeWindow window, SourceOrigin origin, EventStreamTypeHint? typeHint, CancellationToken ct = default);

    /// <summary>Re-reads a source's naive timestamps in <paramref name="userOverride"/>.</summary>
    Task<TimezoneReinterpretationResult> ReinterpretSourceTimezoneAsync(Guid sourceId, TimeZoneInfo userOverride,
        CancellationToken ct = default);

    SessionContext BuildContext();

    /// <summary>Empties the session (Close Session): no sources, lines, templates or entities, and a new session id.</summary>
    void Clear();
}

/// <summary>The outcome of a timezone reinterpretation; worse outcomes order below <see cref="Applied"/>.</summary>
public enum TimezoneReinterpretationResult
{
    SourceNotFound,
    NotReinterpretable,
    Applied,
}
