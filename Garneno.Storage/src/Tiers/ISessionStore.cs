using Garneno.Core.Models;
using Garneno.Core.Sessions;

namespace Garneno.Storage.Tiers;

/// <summary>One session's loaded lines, templates and entities, whichever tier holds them.</summary>
public interface ISessionStore : IAsyncDisposable
{
    TierMode Tier { get; }

    Guid SessionId { get; }

    Task<IReadOnlyList<LogSource>> GetSourcesAsync(CancellationToken ct);

    IAsyncEnumerable<LogLine> GetLinesAsync(LineFilter filter, CancellationToken ct);

    Task<IReadOnlyList<Template>> GetTemplatesAsync(CancellationToken ct);

    /// <summary>All entities, or those of <paramref name="type"/> only.</summary>
    Task<IReadOnlyList<Entity>> GetEntitiesAsync(string? type, CancellationToken ct);

    Task<IReadOnlyList<TimelineBucket>> GetTimelineAsync(TimeSpan bucketSize, CancellationToken ct);

    Task<IReadOnlyList<LineRef>> SearchAsync(string query, bool isRegex, CancellationToken ct);

    Task<IReadOnlyList<LineRef>> FilterAsync(LineFilter filter, CancellationToken ct);

    /// <summary>Lines stamped within <c>anchorUtc ± window</c>, oldest first.</summary>
    Task<IReadOnlyList<LineRef>> FindEventsNearTimeAsync(DateTimeOffset anchorUtc, TimeSpan window, CancellationToken ct);
}
