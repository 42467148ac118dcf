/*
 * Two locks order the shared session state. Every change (commit, event stream, timezone
 * reinterpretation, remove, clear) first takes the async load gate, so changes run one at a time.
 * Each change then touches the lists and miners only inside the state lock. Parsing runs outside
 * both locks, so a batch can parse files in parallel and commit them one by one. After each change
 * under the state lock, Publish copies the lists into the public Sources and Lines arrays.
 * BuildContext derives everything else from the live lists on each call.
 */
using System.Globalization;
using Garneno.Core.Analysis;
using Garneno.Core.Audit;
using Garneno.Core.Compression;
using Garneno.Core.EncodingDetection;
using Garneno.Core.EventLogs;
using Garneno.Core.Models;
using Garneno.Core.Parsing;
using Garneno.Core.Sampling;
using Garneno.Core.Time;
using Garneno.Core.Timeline;
using Microsoft.Extensions.DependencyInjection;

namespace Garneno.Core.Sessions;

/// <summary>
/// Holds the session in memory: each load detects the file's format, parses it with the registered
/// parser (reading naive stamps in the inferred zone where the parser allows), mines the lines'
/// templates and entities, appends the source and writes a <c>file/loaded</c> audit entry. The
/// context (timeline, cross-source clusters, sample basis, shared entities) is rebuilt from everything loaded.
/// </summary>
public sealed class SessionManager : ISessionManager
{
    /// <summary>
    /// Progress is reported each time the parsed count reaches a multiple of this, e.g. at 5000 and
    /// 10000 lines.
    /// </summary>
    private const int ProgressEveryLines = 5000;
    /// <summary>
    /// At most this many leading lines are read for timezone inference; shorter files give fewer.
    /// </summary>
    private const int TimezoneSampleLines = 50;
    /// <summary>
    /// Candidate timeline bucket widths, ascending. BuildContext takes the first width that yields
    /// no more than TargetBuckets buckets.
    /// </summary>
    private static readonly long[] BucketSeconds = [1, 5, 10, 30, 60, 300, 600, 1800, 3600, 21600, 86400];
    private const int TargetBuckets = 120;

    private readonly IFormatDetector _formatDetector;
    private readonly IParserRegistry _parserRegistry;
    private readonly ITimelineBuilder _timelineBuilder;
    private readonly IAuditLog _auditLog;
    private readonly ISourceTimezoneInferer? _timezoneInferer;
    private readonly TimeProvider _timeProvider;
    /// <summary>
    /// Serializes every session change. It is async so a commit can hold it across the awaited
    /// audit write.
    /// </summary>
    private readonly SemaphoreSlim _loadGate = new(1, 1);
    /// <summary>
    /// Guards the lists and miners for short synchronous sections. BuildContext takes only this
    /// lock, so it can run while a file is parsing but never in the middle of an append.
    /// </summary>
    private readonly object _stateGate = new();
    private readonly List<LogSource> _sources = [];
    private readonly List<LogLine> _lines = [];
    /// <summary>
    /// Not readonly because Remove and Clear replace both miners with empty ones.
    /// </summary>
    private TemplateMiner _templates = new();
    private EntityAccumulator _entities = new();
    /// <summary>
    /// Changes only on Clear.
    /// </summary>
    private Guid _sessionId = Guid.NewGuid();

    /// <summary>
    /// A manager of its own, outside the host: the registered parsers and detector, no audit trail,
    /// and no timezone inference (naive stamps read as UTC).
    /// </summary>
    public SessionManager()
        : this(new FormatDetector(), new ParserRegistry(), new TimelineBuilder(), NoOpAuditLog.Instance, null, TimeProvider.System)
    {
    }

    /// <summary>
    /// Marks this as the constructor the DI container's ActivatorUtilities picks. It requires an
    /// inferer and uses the system clock.
    /// </summary>
    [ActivatorUtilitiesConstructor]
    public SessionManager(IFormatDetector formatDetector, IParserRegistry parserRegistry, ITimelineBuilder timelineBuilder,
        IAuditLog auditLog, ISourceTimezoneInferer timezoneInferer)
        : this(formatDetector, parserRegistry, timelineBuilder, auditLog, timezoneInferer, TimeProvider.System)
    {
    }

    /// <param name="timezoneInferer">Null reads naive stamps as UTC.</param>
    public SessionManager(IFormatDetector formatDetector, IParserRegistry parserRegistry, ITimelineBuilder timelineBuilder,
        IAuditLog auditLog, ISourceTimezoneInferer? timezoneInferer, TimeProvider timeProvider)
    {
        // The timezone inferer is not checked: null is allowed and turns inference off.
        ArgumentNullException.ThrowIfNull(formatDetector);
        ArgumentNullException.ThrowIfNull(parserRegistry);
        ArgumentNullException.ThrowIfNull(timelineBuilder);
        ArgumentNullException.ThrowIfNull(auditLog);
        ArgumentNullException.ThrowIfNull(timeProvider);
        _formatDetector = formatDetector;
        _parserRegistry = parserRegistry;
        _timelineBuilder = timelineBuilder;
        _auditLog = auditLog;
        _timezoneInferer = timezoneInferer;
        _timeProvider = timeProvider;
    }

    /// <summary>
    /// Finds the windows in which several sources were anomalous together, over the session's lines
    /// and sources; the host hands in the correlation service's. Without one a context has no clusters.
    /// </summary>
    public Func<IReadOnlyList<LogLine>, IReadOnlyList<LogSource>, IReadOnlyList<CrossSourceClusterContext>>? CrossSourceClusterFinder { get; init; }

    /// <summary>A snapshot taken when the last load or reinterpretation finished; readers never see a load half-applied.</summary>
    public IReadOnlyList<LogSource> Sources { get; private set; } = [];

    /// <inheritdoc cref="Sources"/>
    public IReadOnlyList<LogLine> Lines { get; private set; } = [];

    /// <summary>
    /// Unlike the batch path, a missing or unreadable file throws to the caller here, and nothing
    /// is appended.
    /// </summary>
    public async Task<SessionContext> LoadFileAsync(string path, IProgress<LoadProgress>? progress = null,
        SourceOrigin origin = SourceOrigin.Unknown, CancellationToken cancellationToken = default)
    {
        await LoadOneAsync(path, progress, new LoadProvenance(origin), cancellationToken).ConfigureAwait(false);
        return BuildContext();
    }

    /// <summary>
    /// Returns the context built after all commits, the per-file failures, the collected warnings
    /// and the highest number of parses that ran at once.
    /// </summary>
    public async Task<FileBatchLoadResult> LoadFilesAsync(IReadOnlyList<string> paths,
        Func<string, IProgress<LoadProgress>?> progressFor, LoadProvenance? provenance, int? maxParallelism,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(paths);
        ArgumentNullException.ThrowIfNull(progressFor);
        // Files are detected and parsed side by side; they join the session in the order given,
        // one at a time, because each appends to the same lines and mines the shared templates.
        var parsed = new Task<ParsedFile>[paths.Count];
        // A null or non-positive limit becomes 1, e.g. 0 gives one parse at a time and 4 allows
        // four.
        using var slots = new SemaphoreSlim(Math.Max(1, maxParallelism ?? 1));
        var running = 0;
        var peak = 0;
        for (var i = 0; i < paths.Count; i++)
        {
            var path = paths[i];
            // Every task is started at once and waits here for a slot. A token already cancelled
            // leaves the task cancelled without running.
            parsed[i] = Task.Run(async () =>
            {
                await slots.WaitAsync(cancellationToken).ConfigureAwait(false);
                // Counts parses in flight; peak keeps the highest count seen, reported as
                // PeakParseConcurrency.
                var now = Interlocked.Increment(ref running);
                InterlockedMax(ref peak, now);
                try
                {
                    // progressFor is asked once per path and may return null for no reporting.
                    return await ParseFileAsync(path, progressFor(path), cancellationToken).ConfigureAwait(false);
                }
                finally
                {
                    // The slot is released even when parsing throws, so the remaining files still
                    // get to run.
                    Interlocked.Decrement(ref running);
                    slots.Release();
                }
            }, cancellationToken);
        }

        var failures = new List<FileLoadFailure>();
        var warnings = new List<string>();
        var committed = new HashSet<Guid>();
        // Awaiting in index order commits files in the order given, even when a later file
        // finished parsing first.
        for (var i = 0; i < paths.Count; i++)
        {
            try
            {
                // Awaiting a faulted task rethrows its exception into the handlers below.
                var file = await parsed[i].ConfigureAwait(false);
                // The id is recorded before committing, so a cancellation that lands inside
                // CommitAsync after the append still takes this source out again.
                committed.Add(file.SourceId);
                // A null provenance becomes an Unknown origin.
                await CommitAsync(file, provenance ?? new LoadProvenance(SourceOrigin.Unknown), cancellationToken).ConfigureAwait(false);
                // A file's parse warnings join the result only once it has committed.
                warnings.AddRange(file.Warnings);
            }
            catch (OperationCanceledException)
            {
                // A stopped batch leaves the session as it was before it: none of its files stay.
                Remove(committed);
                throw;
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                // A file that cannot be read or decoded is reported; the rest of the batch still loads.
                failures.Add(new FileLoadFailure(paths[i], ex));
                // A missing file is named by its full path; any other failure by its file name
                // plus the exception message.
                warnings.Add(ex is FileNotFoundException
                    ? $"'{paths[i]}' was not found — skipped."
                    : $"'{Path.GetFileName(paths[i])}' could not be loaded: {ex.Message}");
            }
        }
        return new FileBatchLoadResult(BuildContext(), failures)
        {
            Warnings = warnings,
            PeakParseConcurrency = peak,
        };
    }

    /// <summary>
    /// Buffers the whole stream and adds it as a single source. The format is the tag, the path is
    /// "tag:displayName" (e.g. "app:svc"), and the size is the sum of the text lengths.
    /// </summary>
    public async Task<EventStreamLoadResult> LoadEventStreamAsync(string displayName, string tag,
        IAsyncEnumerable<LogLine> eventStream, EventTimeWindow window, SourceOrigin origin, EventStreamTypeHint? typeHint,
        CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(displayName);
        ArgumentException.ThrowIfNullOrWhiteSpace(tag);
        ArgumentNullException.ThrowIfNull(eventStream);
        ArgumentNullException.ThrowIfNull(window);
        // The gate is held while the stream is read, so other loads wait until it is exhausted.
        await _loadGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var lines = new List<LogLine>();
            await foreach (var line in eventStream.WithCancellation(ct).ConfigureAwait(false))
            {
                lines.Add(line);
            }
            // The reader stamps the source id it was given; a stream with no lines gets a fresh one.
            var sourceId = lines.Count > 0 ? lines[0].Ref.SourceId : Guid.NewGuid();
            // Without a type hint the subtype fields are null and the confidence is 0.
            var source = NewSource(sourceId, $"{tag}:{displayName}", displayName, tag,
                lines.Sum(l => (long)l.Text.Length), lines, UtcTimezone("event stream timestamps are UTC"),
                new LoadProvenance(origin)) with
            {
                DetectedSubtype = typeHint?.Subtype,
                DetectionConfidence = typeHint?.Confidence ?? 0,
                DetectedSubtypeDescription = typeHint?.Description,
            };
            Append(source, lines);
            await AuditLoadedAsync(source, ct).ConfigureAwait(false);
            // The source id is returned so the caller can refer to this source later.
            return new EventStreamLoadResult(BuildContext(), sourceId);
        }
        finally
        {
            _loadGate.Release();
        }
    }

    /// <summary>
    /// Re-reads the source's file with the user's zone and replaces the stored stamps. Holding the
    /// load gate means the source cannot be removed or cleared midway.
    /// </summary>
    public async Task<TimezoneReinterpretationResult> ReinterpretSourceTimezoneAsync(Guid sourceId, TimeZoneInfo userOverride,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(userOverride);
        await _loadGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            LogSource? source;
            // The source is looked up under the state lock because the list may be read by
            // BuildContext at the same time.
            lock (_stateGate) source = _sources.FirstOrDefault(s => s.Id == sourceId);
            if (source is null)
            {
                return TimezoneReinterpretationResult.SourceNotFound;
            }
            // A format with no parser, a parser that cannot take a zone, or a path that is no
            // longer a file all yield NotReinterpretable, and nothing changes.
            if (_parserRegistry.GetParser(source.Format) is not ITimezoneAwareParser parser || !File.Exists(source.FilePath))
            {
                return TimezoneReinterpretationResult.NotReinterpretable;
            }

            // Only the stamps move: the text, and so each line's template, stays as mined.
            var reparsed = new Dictionary<long, LogLine>();
            await foreach (var line in parser.ParseAsync(source.FilePath, sourceId, userOverride, ct).ConfigureAwait(false))
            {
                // Keyed by line number; a later line with the same number replaces an earlier one.
                reparsed[line.Ref.LineNumber] = line;
            }
            lock (_stateGate)
            {
                for (var i = 0; i < _lines.Count; i++)
                {
                    // Only lines of this source whose number came back from the re-parse change;
                    // any others keep their old stamp.
                    if (_lines[i].Ref.SourceId == sourceId && reparsed.TryGetValue(_lines[i].Ref.LineNumber, out var line))
                    {
                        _lines[i] = _lines[i] with { TimestampUtc = line.TimestampUtc };
                    }
                }
                // The range is recomputed from the updated stamps. Lines without a stamp are
                // skipped, and if none has a stamp both ends become null.
                var own = _lines.Where(l => l.Ref.SourceId == sourceId).ToList();
                // The index is always found, because the load gate has kept the source in place
                // since the lookup.
                var index = _sources.FindIndex(s => s.Id == sourceId);
                _sources[index] = source with
                {
                    Timezone = source.Timezone with
                    {
                        UserOverride = userOverride,
                        Effective = userOverride,
                        Confidence = TimezoneConfidence.Certain,
                        InferenceReason = "set by the user",
                    },
                    TimeRangeStartUtc = own.Min(l => l.TimestampUtc),
                    TimeRangeEndUtc = own.Max(l => l.TimestampUtc),
                };
                // Publishing inside the lock keeps the new stamps and the new range visible
                // together.
                Publish();
            }
            return TimezoneReinterpretationResult.Applied;
        }
        finally
        {
            _loadGate.Release();
        }
    }

    /// <summary>
    /// Builds a fresh context on every call. The timeline, the cluster finder and the sampler all
    /// run under the state lock, so this blocks appends while it runs.
    /// </summary>
    public SessionContext BuildContext()
    {
        lock (_stateGate)
        {
            var timed = _lines.Where(l => l.TimestampUtc is not null).Select(l => l.TimestampUtc!.Value).ToList();
            // With no timestamps the span is zero, and 0 / 1 ≤ 120 selects 1-second buckets.
            var span = timed.Count > 0 ? timed.Max() - timed.Min() : TimeSpan.Zero;
            // E.g. a 2-hour span of 7200 s: 7200/1, /5, /10 and /30 all exceed 120, and 7200/60 =
            // 120 selects 60 s. Spans beyond 120 days fall back to one day and yield more than 120
            // buckets.
            var bucket = TimeSpan.FromSeconds(BucketSeconds.FirstOrDefault(s => span.TotalSeconds / s <= TargetBuckets, BucketSeconds[^1]));
            var entities = _entities.Snapshot();
            // Shared entities are computed only with two or more sources: those counted in at
            // least two sources. With fewer sources the value is null.
            IReadOnlyList<EntityKey>? shared = _sources.Count >= 2
                ? [.. entities.Where(e => e.PerSourceCounts.Count >= 2).Select(e => e.Key)]
                : null;
            // The sources list is copied; the lines are passed live to the timeline builder and
            // finder, under the lock.
            return new SessionContext(
                _sessionId,
                [.. _sources],
                _templates.Snapshot(),
                entities,
                _timelineBuilder.Build(_lines, bucket),
                CrossSourceClusterFinder?.Invoke(_lines, _sources) ?? [],
                new StratifiedSampler().Sample(_lines).Basis,
                shared,
                null,
                null,
                null);
        }
    }

    /// <summary>One file detected and parsed, not yet part of the session.</summary>
    private sealed record ParsedFile(Guid SourceId, string Path, string Name, string Format, long Bytes,
        List<LogLine> Lines, SourceTimezone Timezone, List<string> Warnings, IProgress<LoadProgress>? Progress);

    /// <summary>
    /// Parses outside the load gate, then commits under it.
    /// </summary>
    private async Task LoadOneAsync(string path, IProgress<LoadProgress>? progress, LoadProvenance provenance,
        CancellationToken cancellationToken)
    {
        var file = await ParseFileAsync(path, progress, cancellationToken).ConfigureAwait(false);
        await CommitAsync(file, provenance, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Touches no session state, so the batch path can run several of these in parallel.
    /// </summary>
    private async Task<ParsedFile> ParseFileAsync(string path, IProgress<LoadProgress>? progress, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        // The batch path turns this exception into a "not found" warning.
        if (!File.Exists(path))
        {
            throw new FileNotFoundException("Log file not found.", path);
        }

        // Every parse gets a fresh id, so loading the same path twice gives two sources; the
        // second is marked by DuplicateOfSourceId.
        var sourceId = Guid.NewGuid();
        var name = Path.GetFileName(path);
        var totalBytes = new FileInfo(path).Length;
        progress?.Report(new LoadProgress(sourceId, name, string.Empty, 0, 0, totalBytes, "Detecting"));
        var format = await _formatDetector.DetectAsync(path, cancellationToken).ConfigureAwait(false);
        // An unknown format falls back to the plain-text parser; if that is missing too, the load
        // fails.
        var parser = _parserRegistry.GetParser(format) ?? _parserRegistry.GetParser(FormatDetector.PlainTextFormat)
            ?? throw new NotSupportedException($"No parser is registered for '{format}'.");
        progress?.Report(new LoadProgress(sourceId, name, format, 0, 0, totalBytes, "Parsing"));

        // Stays UTC unless inference runs below.
        var timezone = UtcTimezone("timestamps carry their zone, or none");
        // Inference needs a zone-aware parser, a non-empty file and an inferer; it reads the
        // leading sample lines.
        if (parser is ITimezoneAwareParser && totalBytes > 0 && _timezoneInferer is not null)
        {
            timezone = _timezoneInferer.Infer(path, await ReadSampleAsync(path, cancellationToken).ConfigureAwait(false));
        }

        var collector = new ParseWarningCollector();
        // Arms are tried in order. A zone-aware parser gets the zone only when it is not UTC, and
        // then receives no warning collector. A parser that takes no zone and emits warnings gets
        // the collector; any other gets the plain overload.
        var stream = parser switch
        {
            ITimezoneAwareParser aware when timezone.Effective is { } zone && !zone.Equals(TimeZoneInfo.Utc)
                => aware.ParseAsync(path, sourceId, zone, cancellationToken),
            IWarningEmittingParser emitting => emitting.ParseAsync(path, sourceId, collector, cancellationToken),
            _ => parser.ParseAsync(path, sourceId, cancellationToken),
        };
        var lines = new List<LogLine>();
        await foreach (var line in stream.ConfigureAwait(false))
        {
            lines.Add(line);
            if (lines.Count % ProgressEveryLines == 0)
            {
                // The byte count read is reported as 0 while parsing.
                progress?.Report(new LoadProgress(sourceId, name, format, lines.Count, 0, totalBytes, "Parsing"));
            }
        }

        var warnings = new List<string>(collector.Warnings);
        // Empty or line-less files still return a result and are committed as sources with zero
        // lines; only a warning marks them.
        if (totalBytes == 0)
        {
            warnings.Add($"'{name}' is empty — nothing to load.");
        }
        else if (lines.Count == 0)
        {
            warnings.Add($"'{name}' was read as {format} but no lines were parsed from it.");
        }
        return new ParsedFile(sourceId, path, name, format, totalBytes, lines, timezone, warnings, progress);
    }

    /// <summary>
    /// NewSource, Append and the audit all run under the load gate. This way a source's generation
    /// and duplicate check always see every earlier commit.
    /// </summary>
    private async Task CommitAsync(ParsedFile file, LoadProvenance provenance, CancellationToken cancellationToken)
    {
        await _loadGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var source = NewSource(file.SourceId, file.Path, file.Name, file.Format, file.Bytes, file.Lines, file.Timezone, provenance);
            Append(source, file.Lines);
            await AuditLoadedAsync(source, cancellationToken).ConfigureAwait(false);
            // "Done" reports all bytes as read, and is sent only after the audit write has
            // finished.
            file.Progress?.Report(new LoadProgress(file.SourceId, file.Name, file.Format, file.Lines.Count, file.Bytes, file.Bytes, "Done"));
        }
        finally
        {
            _loadGate.Release();
        }
    }

    /// <summary>
    /// Retries the compare-exchange until the target is at least the value or the swap wins. E.g.
    /// target 2 and value 3 sets 3; if another thread wrote 4 first, the swap fails, 4 ≥ 3 is
    /// reread and the loop stops.
    /// </summary>
    private static void InterlockedMax(ref int target, int value)
    {
        int seen;
        while ((seen = Volatile.Read(ref target)) < value && Interlocked.CompareExchange(ref target, value, seen) != seen)
        {
        }
    }

    private LogSource NewSource(Guid id, string path, string name, string format, long bytes, List<LogLine> lines,
        SourceTimezone timezone, LoadProvenance provenance)
    {
        // Stamps come from the caller's own list, so they are gathered outside the lock.
        var stamps = lines.Where(l => l.TimestampUtc is not null).Select(l => l.TimestampUtc!.Value).ToList();
        lock (_stateGate)
        {
            // With no stamped lines both range ends are null.
            return new LogSource(id, path, name, format, bytes, lines.Count, timezone,
                stamps.Count > 0 ? stamps.Min() : null, stamps.Count > 0 ? stamps.Max() : null)
            {
                Origin = provenance.Origin,
                RequestedPath = provenance.RequestedRoot,
                ParentArchivePath = provenance.ParentArchiveByPath?.GetValueOrDefault(path),
                AddedAtUtc = _timeProvider.GetUtcNow(),
                SessionGeneration = _sources.Count,
                DuplicateOfSourceId = _sources.FirstOrDefault(s => string.Equals(s.FilePath, path, StringComparison.Ordinal))?.Id,
            };
        }
    }

    private void Append(LogSource source, List<LogLine> lines)
    {
        lock (_stateGate)
        {
            foreach (var line in lines)
            {
                // The template id is assigned at append, so ids depend on the order lines join the
                // session.
                var mined = line with { TemplateId = _templates.Add(line) };
                // Entities record the source's added time with each line.
                _entities.Add(mined, source.AddedAtUtc);
                _lines.Add(mined);
            }
            _sources.Add(source);
            Publish();
        }
    }

    /// <summary>Takes sources and their lines out again; the templates and entities are mined anew from what stays.</summary>
    private void Remove(IReadOnlySet<Guid> sourceIds)
    {
        // Waits synchronously on the load gate; the cancelled-batch path calls this after its own
        // commits have released the gate.
        _loadGate.Wait();
        try
        {
            lock (_stateGate)
            {
                // If nothing matched, the method returns without republishing.
                if (_sources.RemoveAll(s => sourceIds.Contains(s.Id)) == 0)
                {
                    return;
                }
                _lines.RemoveAll(l => sourceIds.Contains(l.Ref.SourceId));
                _lines.TrimExcess();
                // The miners cannot subtract lines, so both are rebuilt from the remaining lines.
                // Every line gets a new template id, which can differ from its old one.
                _templates = new TemplateMiner();
                _entities = new EntityAccumulator();
                var addedAt = _sources.ToDictionary(s => s.Id, s => s.AddedAtUtc);
                for (var i = 0; i < _lines.Count; i++)
                {
                    _lines[i] = _lines[i] with { TemplateId = _templates.Add(_lines[i]) };
                    // A line whose source is not in the map gets the default time.
                    _entities.Add(_lines[i], addedAt.GetValueOrDefault(_lines[i].Ref.SourceId));
                }
                Publish();
            }
        }
        finally
        {
            _loadGate.Release();
        }
    }

    /// <summary>
    /// Waits for any in-flight change, empties everything and starts a new session id.
    /// </summary>
    public void Clear()
    {
        _loadGate.Wait();
        try
        {
            lock (_stateGate)
            {
                _sources.Clear();
                _lines.Clear();
                _templates = new TemplateMiner();
                _entities = new EntityAccumulator();
                _sessionId = Guid.NewGuid();
                Publish();
            }
        }
        finally
        {
            _loadGate.Release();
        }
    }

    /// <summary>
    /// New arrays are assigned on each call, so readers holding an earlier snapshot keep it
    /// unchanged. Callers hold the state lock.
    /// </summary>
    private void Publish()
    {
        Lines = _lines.ToArray();
        Sources = _sources.ToArray();
    }

    /// <summary>
    /// Logs the source's path with its format, line count, byte length and origin; counts use
    /// invariant digits.
    /// </summary>
    private Task AuditLoadedAsync(LogSource source, CancellationToken ct) =>
        _auditLog.AppendAsync(new AuditEntry(_timeProvider.GetUtcNow(), "file", "loaded", source.FilePath,
            new Dictionary<string, string>
            {
                ["format"] = source.Format,
                ["lines"] = source.LineCount.ToString(CultureInfo.InvariantCulture),
                ["bytes"] = source.ByteLength.ToString(CultureInfo.InvariantCulture),
                ["origin"] = source.Origin.ToString(),
            }), ct);

    /// <summary>
    /// Only the effective zone (UTC), the confidence and the reason are set; the first three
    /// members are left null.
    /// </summary>
    private static SourceTimezone UtcTimezone(string reason) =>
        new(null!, null!, null!, TimeZoneInfo.Utc, TimezoneConfidence.Default, reason);

    /// <summary>
    /// Reads through the decompression helper with the detected encoding and stops once enough
    /// lines are gathered.
    /// </summary>
    private static async Task<IReadOnlyList<string>> ReadSampleAsync(string path, CancellationToken ct)
    {
        var sample = new List<string>(TimezoneSampleLines);
        await foreach (var line in DecompressionHelper.ReadLinesAsync(path, EncodingDetector.DetectEncoding(path), ct).ConfigureAwait(false))
        {
            sample.Add(line);
            if (sample.Count == TimezoneSampleLines) break;
        }
        return sample;
    }
}
