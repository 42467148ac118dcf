using System.Text.RegularExpressions;
using Garneno.Core.Models;
using Garneno.Core.Sessions;

namespace Garneno.Storage.Tiers;

/// <summary>
/// Scenario A: In-RAM flash tier for small ad-hoc pastes.
/// Holds all lines in a <see cref="List{LogLine}"/> for maximum speed.
/// </summary>
public sealed class FlashSessionStore : ISessionStore, IAsyncDisposable
{
    /// <summary>Bound on how long a user-supplied regex may spend on a single line match.
    /// Guards against ReDoS from adversarial regex patterns.</summary>
    private static readonly TimeSpan RegexTimeout = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Default in-RAM ceiling for the flash tier: 500 MB of estimated byte cost
    /// across stored line objects. Match/Cross-Fire callers override when forcing
    /// a large paste until Latent (Scenario B) lands.
    /// </summary>
    public const long DefaultInRamCeilingBytes = 500L * 1024 * 1024;

    /// <summary>Approximate fixed per-<see cref="LogLine"/> overhead in bytes
    /// (object header + Ref struct + TimestampUtc nullable + Severity enum + TemplateId nullable
    /// + string reference + List slot). Conservative estimate; the char cost is added on top.</summary>
    internal const int PerLineOverheadBytes = 160;

    /// <summary>UTF-16 code-unit size, used for the per-char cost of <see cref="LogLine.Text"/> and
    /// <see cref="LogLine.TimestampRaw"/>. .NET strings are UTF-16 so each char consumes 2 bytes.</summary>
    internal const int Utf16BytesPerChar = 2;

    private readonly IReadOnlyList<LogSource> _sources;
    private readonly IReadOnlyList<Template> _templates;
    private readonly IReadOnlyList<Entity> _entities;
    private List<LogLine> _lines;
    private bool _disposed;

    private FlashSessionStore(
        Guid sessionId,
        IReadOnlyList<LogSource> sources,
        List<LogLine> lines,
        IReadOnlyList<Template> templates,
        IReadOnlyList<Entity> entities,
        long estimatedInRamBytes)
    {
        SessionId = sessionId;
        _sources = sources;
        _lines = lines;
        _templates = templates;
        _entities = entities;
        EstimatedInRamBytes = estimatedInRamBytes;
    }

    /// <inheritdoc />
    public TierMode Tier => TierMode.Flash;

    /// <inheritdoc />
    public Guid SessionId { get; }

    /// <summary>
    /// Rough estimate of how much RAM this store holds for its line set,
    /// in bytes. Returns 0 once <see cref="DisposeAsync"/> has released the
    /// backing storage. Used by <see cref="SessionBuilder"/> to gate against
    /// the InRamCeilingBytes threshold.
    /// </summary>
    public long EstimatedInRamBytes { get; private set; }

    /// <summary>
    /// Computes a pre-flight RAM projection from raw paste/source size, without
    /// constructing a store. Callers use this to decide whether to expose the
    /// "Force in RAM" override in the Files panel (Scenario A escape hatch) or
    /// to surface "Continue in RAM / Wait for Latent Vault" once Latent lands.
    /// Returns required bytes = totalBytes * Utf16 (the *2 covers UTF-16 char cost)
    /// plus estimatedLines * <see cref="PerLineOverheadBytes"/> (object/ref/nullable/etc).
    /// </summary>
    public static long ProjectInRamBytes(long totalBytes, long totalLineCount)
    {
        // Inputs of zero or below count as zero. Example: 1,000,000 bytes and 10,000 lines project
        // to 2,000,000 + 1,600,000 = 3,600,000 bytes. Very large inputs can overflow long without
        // any error.
        long bytes = totalBytes <= 0 ? 0 : totalBytes * Utf16BytesPerChar;
        long lines = totalLineCount <= 0 ? 0 : totalLineCount * PerLineOverheadBytes;
        return bytes + lines;
    }

    /// <summary>Latent counterpart exposed only for tests. Returns the internal
    /// line storage as a non-null reference; used by tests to force a fake-Latent
    /// session via reflection so the InRamCeilingExceededException path can be
    /// exercised without a real LatentSessionStore (not built yet).</summary>
    internal object LineStorageForTests => _lines;

    /// <summary>
    /// Creates a flash session store with a fresh session id.
    /// </summary>
    public static Task<FlashSessionStore> CreateAsync(
        Guid sessionId,
        IReadOnlyList<LogSource> sources,
        IReadOnlyList<LogLine> lines,
        IReadOnlyList<Template> templates,
        IReadOnlyList<Entity> entities,
        long inRamCeilingBytes = DefaultInRamCeilingBytes,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(sources);
        ArgumentNullException.ThrowIfNull(lines);
        ArgumentNullException.ThrowIfNull(templates);
        ArgumentNullException.ThrowIfNull(entities);

        var lineList = new List<LogLine>(lines.Count);
        long estimatedBytes = 0;
        foreach (var line in lines)
        {
            ct.ThrowIfCancellationRequested();
            // The ceiling is checked against the running total before the line is added, so the
            // first line that crosses it is rejected and the exception reports how many lines fit
            // (lineList.Count).
            estimatedBytes += EstimateLineBytes(line);
            // Equality is allowed: a total exactly at the ceiling loads. A ceiling of zero or
            // below rejects even the first line, because every line costs at least
            // PerLineOverheadBytes.
            if (estimatedBytes > inRamCeilingBytes)
            {
                throw new FlashCapacityExceededException(estimatedBytes, inRamCeilingBytes, lineList.Count);
            }
            lineList.Add(line);
        }

        // Sorting happens after the ceiling loop, so a load that overflows the ceiling never pays
        // for the sort.
        SortLikeHybrid(lineList);
        return Task.FromResult(new FlashSessionStore(sessionId, sources, lineList, templates, entities, estimatedBytes));
    }

    /// <inheritdoc />
    public Task<IReadOnlyList<LogSource>> GetSourcesAsync(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        ThrowIfDisposed();
        return Task.FromResult(_sources);
    }

    /// <summary>
    /// Returns an async enumerable of lines matching the filter.
    /// Yields periodically to keep the UI thread responsive.
    /// </summary>
    public IAsyncEnumerable<LogLine> GetLinesAsync(LineFilter filter, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(filter);
        ThrowIfDisposed();
        // The current list reference is captured now. A dispose that happens later swaps _lines
        // but does not stop an enumeration that is already running.
        return EnumerateLinesAsync(_lines, filter, ct);
    }

    /// <inheritdoc />
    public Task<IReadOnlyList<Template>> GetTemplatesAsync(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        ThrowIfDisposed();
        return Task.FromResult(_templates);
    }

    /// <inheritdoc />
    public Task<IReadOnlyList<Entity>> GetEntitiesAsync(string? type, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        ThrowIfDisposed();
        // Type matching is ordinal and case-sensitive. A null type returns the stored list itself
        // rather than a copy.
        IReadOnlyList<Entity> result = type is not null
            ? _entities.Where(e => string.Equals(e.Type, type, StringComparison.Ordinal)).ToList()
            : _entities;
        return Task.FromResult(result);
    }

    /// <summary>
    /// Aggregates all line timestamps into buckets of the requested size.
    /// </summary>
    public Task<IReadOnlyList<TimelineBucket>> GetTimelineAsync(TimeSpan bucketSize, CancellationToken ct)
    {
        if (bucketSize <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(bucketSize), "Bucket size must be positive.");
        }
        ThrowIfDisposed();

        // A positive bucket under one millisecond truncates to 0 here, and the division below then
        // throws DivideByZeroException.
        long bucketMs = (long)bucketSize.TotalMilliseconds;
        var buckets = new Dictionary<long, (Dictionary<Guid, int> sources, Dictionary<Severity, int> severities)>();

        foreach (var line in _lines)
        {
            ct.ThrowIfCancellationRequested();
            // Lines without a timestamp never appear in any bucket, so bucket totals can be lower
            // than the line count.
            if (line.TimestampUtc is not { } ts) continue;

            // Integer division floors toward zero, so a timestamp before 1970 lands in the bucket
            // above it. Example: bucketMs 60000, ms 125000 gives 120000, and ms -30000 gives 0.
            long ms = ts.ToUnixTimeMilliseconds() / bucketMs * bucketMs;
            if (!buckets.TryGetValue(ms, out var data))
            {
                data = (new Dictionary<Guid, int>(), new Dictionary<Severity, int>());
                buckets[ms] = data;
            }

            var srcId = line.Ref.SourceId;
            data.sources[srcId] = data.sources.GetValueOrDefault(srcId) + 1;

            if (line.Severity is { } sev)
            {
                // Lines without a severity count toward their source but not toward any severity,
                // so the per-source and per-severity totals in a bucket can differ.
                data.severities[sev] = data.severities.GetValueOrDefault(sev) + 1;
            }
        }

        var result = buckets
            .OrderBy(kv => kv.Key)
            .Select(kv =>
            {
                var start = DateTimeOffset.FromUnixTimeMilliseconds(kv.Key);
                return new TimelineBucket(
                    start,
                    start + bucketSize,
                    kv.Value.sources,
                    kv.Value.severities,
                    Array.Empty<int>());
            })
            .ToList();

        return Task.FromResult<IReadOnlyList<TimelineBucket>>(result);
    }

    /// <summary>
    /// Performs ad-hoc search across resident lines. For Flash, this is a simple
    /// in-memory contains/regex match subject to the UI's Cold-scan protocol.
    /// </summary>
    public Task<IReadOnlyList<LineRef>> SearchAsync(string query, bool regex, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(query);
        ThrowIfDisposed();

        var pattern = regex
            ? new Regex(query, RegexOptions.Compiled | RegexOptions.IgnoreCase, RegexTimeout)
            : null;

        var matches = new List<LineRef>();
        foreach (var line in _lines)
        {
            ct.ThrowIfCancellationRequested();
            bool ok = pattern is not null
                ? pattern.IsMatch(line.Text)
                : line.Text.Contains(query, StringComparison.OrdinalIgnoreCase);
            if (ok)
            {
                matches.Add(line.Ref);
            }
        }
        return Task.FromResult<IReadOnlyList<LineRef>>(matches);
    }

    /// <inheritdoc />
    public Task<IReadOnlyList<LineRef>> FilterAsync(LineFilter filter, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(filter);
        ThrowIfDisposed();
        var refs = new List<LineRef>();
        foreach (var line in QueryLines(_lines, filter, ct))
        {
            refs.Add(line.Ref);
        }
        return Task.FromResult<IReadOnlyList<LineRef>>(refs);
    }

    /// <summary>
    /// In-RAM ±window scan used by Scribe Salience Anchor "Cross-Fire" recall.
    /// Mirrors <c>HybridSessionStore.FindEventsNearTimeAsync</c> semantics:
    /// returns events whose <see cref="LogLine.TimestampUtc"/> falls inclusively
    /// within <c>anchor ± window</c>, ordered by timestamp ascending. Lines
    /// without a timestamp are skipped.
    /// </summary>
    public Task<IReadOnlyList<LineRef>> FindEventsNearTimeAsync(
        DateTimeOffset anchorUtc,
        TimeSpan window,
        CancellationToken ct)
    {
        ThrowIfDisposed();

        // A window larger than the distance to DateTimeOffset.MinValue or MaxValue makes Subtract
        // or Add throw. A negative window gives lower > upper, so nothing matches.
        var lower = anchorUtc.Subtract(window).ToUnixTimeMilliseconds();
        var upper = anchorUtc.Add(window).ToUnixTimeMilliseconds();
        var hits = new List<(long Ts, LineRef Ref)>();

        foreach (var line in _lines)
        {
            ct.ThrowIfCancellationRequested();
            if (line.TimestampUtc is not { } ts) continue;
            var tsMs = ts.ToUnixTimeMilliseconds();
            if (tsMs < lower || tsMs > upper) continue;
            hits.Add((tsMs, line.Ref));
        }

        // OrderBy is a stable sort, so lines with the same millisecond keep their
        // source-then-line-number order.
        IReadOnlyList<LineRef> result = hits
            .OrderBy(h => h.Ts)
            .Select(h => h.Ref)
            .ToList();

        return Task.FromResult(result);
    }

    /// <summary>
    /// Marks the store disposed and releases the backing line list;
    /// <see cref="EstimatedInRamBytes"/> reports 0 afterwards.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        _disposed = true;
        // The field is given a new empty list instead of the old one being cleared, because an
        // enumeration still in progress holds the old list and clearing it would make that
        // enumeration throw.
        _lines = new List<LogLine>();
        EstimatedInRamBytes = 0;
        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// Conservative byte estimate for a single <see cref="LogLine"/>. Counts the
    /// per-object overhead plus the UTF-16 char cost of <c>Text</c> and
    /// <c>TimestampRaw</c>. Internal so tests can construct an expected ceiling
    /// without duplicating the formula.
    /// </summary>
    internal static long EstimateLineBytes(LogLine line)
    {
        // Example: a 100-char Text with a 23-char TimestampRaw costs 160 + 2 × 123 = 406 bytes.
        long chars = line.Text.Length + (line.TimestampRaw?.Length ?? 0);
        return PerLineOverheadBytes + Utf16BytesPerChar * chars;
    }

    private static async IAsyncEnumerable<LogLine> EnumerateLinesAsync(
        List<LogLine> snapshot,
        LineFilter filter,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct)
    {
        // Yielding first makes the caller's await return before the synchronous scan starts, so a
        // large filter does not run inline on the calling thread.
        await Task.Yield();

        foreach (var line in QueryLines(snapshot, filter, ct))
        {
            yield return line;
        }
    }

    private static IEnumerable<LogLine> QueryLines(
        List<LogLine> snapshot,
        LineFilter filter,
        CancellationToken ct)
    {
        long? fromMs = filter.From?.ToUnixTimeMilliseconds();
        long? toMs = filter.To?.ToUnixTimeMilliseconds();
        int? minSeverity = filter.MinSeverity is { } sev ? (int)sev : null;
        // A null or empty SourceIds list means all sources are allowed, not none.
        var allowedSources = filter.SourceIds is { Count: > 0 }
            ? filter.SourceIds.ToHashSet()
            : null;

        foreach (var line in snapshot)
        {
            ct.ThrowIfCancellationRequested();

            if (allowedSources is not null && !allowedSources.Contains(line.Ref.SourceId))
                continue;

            if (fromMs is not null || toMs is not null)
            {
                // Once either time bound is set, lines with no timestamp are dropped, even when
                // they pass every other test.
                if (line.TimestampUtc is not { } ts) continue;
                long tsMs = ts.ToUnixTimeMilliseconds();
                if (fromMs is not null && tsMs < fromMs.Value) continue;
                // The upper bound is exclusive here, while FindEventsNearTimeAsync treats both
                // ends as inclusive.
                if (toMs is not null && tsMs >= toMs.Value) continue;
            }

            if (minSeverity is not null)
            {
                // A severity floor drops lines with no severity. Comparison uses the enum's
                // integer value, so the enum's declared order is the severity order.
                if (line.Severity is not { } lineSev) continue;
                if ((int)lineSev < minSeverity.Value) continue;
            }

            if (filter.TemplateId is not null && line.TemplateId != filter.TemplateId) continue;

            yield return line;
        }
    }

    /// <summary>
    /// Mimics the logical order produced by HybridSessionStore's SQL:
    /// lines grouped by source, then by line number.
    /// Sources are ranked by the byte order of their ids, then lines by line index.
    /// </summary>
    private static void SortLikeHybrid(List<LogLine> lines)
    {
        // Fall back to GUID byte ordering as a stable proxy when source slots are not yet explicit.
        var sourceOrder = new HashSet<Guid>();
        foreach (var l in lines) sourceOrder.Add(l.Ref.SourceId);

        var orderedSources = sourceOrder.ToList();
        // Sources are ranked by their 16-byte little-endian layout from TryWriteBytes, which can
        // differ from Guid.CompareTo order; changing the comparer changes how Flash output lines
        // up with other tiers.
        orderedSources.Sort(CompareGuidBytes);
        var rank = new Dictionary<Guid, int>(orderedSources.Count);
        for (int i = 0; i < orderedSources.Count; i++) rank[orderedSources[i]] = i;

        // List.Sort is not stable, so lines with equal source and line number may come out in any
        // relative order; the comparer must stay total over (source rank, line number).
        lines.Sort((a, b) =>
        {
            int cmp = rank[a.Ref.SourceId].CompareTo(rank[b.Ref.SourceId]);
            if (cmp != 0) return cmp;
            return a.Ref.LineNumber.CompareTo(b.Ref.LineNumber);
        });
    }

    private static int CompareGuidBytes(Guid x, Guid y)
    {
        // Both buffers are exactly 16 bytes, the size TryWriteBytes needs, so the writes always
        // succeed and the bool results can be ignored.
        Span<byte> xb = stackalloc byte[16];
        Span<byte> yb = stackalloc byte[16];
        x.TryWriteBytes(xb);
        y.TryWriteBytes(yb);
        return xb.SequenceCompareTo(yb);
    }

    private void ThrowIfDisposed() => ObjectDisposedException.ThrowIf(_disposed, this);
}
