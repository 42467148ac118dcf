/*
 * Backs one log-analysis session with a temporary SQLite file that holds each line's metadata and
 * byte position, while the line text stays in the original source files and is read through
 * memory-mapped views. CreateAsync has to run first: it creates the schema, scans each existing
 * source file into a line offset index, inserts lines, sources, templates and entities, and then
 * maps the non-empty files. Line queries run SQL against the Lines table to get rows with offsets,
 * and ReadLineText turns each row into text from the mapped file, caching the result by source and
 * line number. Sources, templates and entities are served from the lists passed in rather than
 * read back from the database. DisposeAsync releases the views, the mappings and the connection,
 * then deletes the temporary file.
 */
using System.Text;
using System.Text.RegularExpressions;

using Dapper;

using Garneno.Core.Models;
using Garneno.Core.Sessions;

using Microsoft.Data.Sqlite;

namespace Garneno.Storage.Tiers;

/// <summary>
/// Hybrid mode session store. Lines are ingested into a temporary SQLite database (ADR-0003),
/// metadata registries (templates, entities) are materialized as in-memory lists for UI binding,
/// and source files are memory-mapped for on-demand line retrieval.
/// </summary>
public sealed class HybridSessionStore : ISessionStore, IAsyncDisposable
{
    private const int DefaultLruCapacity = 50_000;
    /// <summary>
    /// Applied to each regex match in SearchAsync; if a single line takes longer, a
    /// RegexMatchTimeoutException leaves SearchAsync and no partial results are returned.
    /// </summary>
    private static readonly TimeSpan RegexTimeout = TimeSpan.FromSeconds(5);

    private readonly SqliteConnection _db;
    private readonly string _dbPath;
    /// <summary>
    /// Only holds sources whose file existed and was non-empty when the store was created; a source
    /// missing here makes ReadLineText return an empty string.
    /// </summary>
    private readonly IReadOnlyDictionary<Guid, System.IO.MemoryMappedFiles.MemoryMappedFile> _mmFiles;
    /// <summary>
    /// One read-only view per mapped file, spanning the whole file, so a line is read directly at
    /// its stored byte offset.
    /// </summary>
    private readonly IReadOnlyDictionary<Guid, System.IO.MemoryMappedFiles.MemoryMappedViewAccessor> _accessors;
    private readonly IReadOnlyList<LogSource> _sources;
    private readonly IReadOnlyList<Template> _templates;
    private readonly IReadOnlyList<Entity> _entities;
    /// <summary>
    /// Keyed by source and 1-based line number, the same key as the Lines primary key, so a cached
    /// entry stands for exactly one stored row.
    /// </summary>
    private readonly LruCache<(Guid SourceId, long LineNumber), string> _textCache;

    public TierMode Tier => TierMode.Hybrid;
    public Guid SessionId { get; }

    private HybridSessionStore(
        Guid sessionId,
        SqliteConnection db,
        string dbPath,
        IReadOnlyDictionary<Guid, System.IO.MemoryMappedFiles.MemoryMappedFile> mmFiles,
        IReadOnlyDictionary<Guid, System.IO.MemoryMappedFiles.MemoryMappedViewAccessor> accessors,
        IReadOnlyList<LogSource> sources,
        IReadOnlyList<Template> templates,
        IReadOnlyList<Entity> entities,
        int lruCapacity)
    {
        SessionId = sessionId;
        _db = db;
        _dbPath = dbPath;
        _mmFiles = mmFiles;
        _accessors = accessors;
        _sources = sources;
        _templates = templates;
        _entities = entities;
        // The capacity comes from CreateAsync's lruCapacity argument, which defaults to
        // DefaultLruCapacity.
        _textCache = new LruCache<(Guid, long), string>(lruCapacity);
    }

    /// <summary>
    /// Creates a hybrid session store.
    /// </summary>
    public static async Task<HybridSessionStore> CreateAsync(
        Guid sessionId,
        IReadOnlyList<LogSource> sources,
        IReadOnlyList<LogLine> lines,
        IReadOnlyList<Template> templates,
        IReadOnlyList<Entity> entities,
        int lruCapacity = DefaultLruCapacity,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(sources);
        ArgumentNullException.ThrowIfNull(lines);
        ArgumentNullException.ThrowIfNull(templates);
        ArgumentNullException.ThrowIfNull(entities);

        // The file name comes from the session id, so two live stores with the same id would use
        // the same database file; DisposeAsync and the failure path both delete it.
        var dbPath = Path.Combine(Path.GetTempPath(), $"garneno-{sessionId:N}.db");
        var db = new SqliteConnection($"Data Source={dbPath}");
        try
        {
            await db.OpenAsync(ct).ConfigureAwait(false);
            // The schema uses plain CREATE TABLE, so it only succeeds on a new, empty file; a
            // leftover file from an earlier run with this id would make this step throw.
            await ApplySchemaAsync(db, ct).ConfigureAwait(false);

            // Build per-source line index: (byteOffset, byteLength) for each line, in source order.
            var offsetMaps = new Dictionary<Guid, (long offset, int length)[]>();
            foreach (var src in sources)
            {
                ct.ThrowIfCancellationRequested();
                // A missing file gets an empty map, so its lines are still inserted, but with
                // offset 0 and length 0, and they later read back as empty text.
                offsetMaps[src.Id] = File.Exists(src.FilePath)
                    ? BuildLineIndex(src.FilePath)
                    : Array.Empty<(long, int)>();
            }

            // Lines go in first and rely on offsetMaps; only this insert runs inside a
            // transaction, while sources, templates and entities are inserted one autocommitted
            // statement at a time.
            await InsertLinesAsync(db, lines, offsetMaps, ct).ConfigureAwait(false);
            await InsertSourcesAsync(db, sources, ct).ConfigureAwait(false);
            await InsertTemplatesAsync(db, templates, ct).ConfigureAwait(false);
            await InsertEntitiesAsync(db, entities, ct).ConfigureAwait(false);
        }
        catch
        {
            // Release the connection, keep it out of the pool and remove the partially built file
            // so the session id can be reused.
            SqliteConnection.ClearPool(db);
            // Disposing after ClearPool closes the underlying handle, so the File.Delete below can
            // remove the file.
            await db.DisposeAsync().ConfigureAwait(false);
            try
            {
                File.Delete(dbPath);
            }
            catch (IOException)
            {
                // Temp cleanup may fail if the file is locked.
            }

            // Rethrows the original exception, so callers see the real cause instead of any
            // cleanup error.
            throw;
        }

        // Memory-map source files for zero-copy line retrieval.
        var mmFiles = new Dictionary<Guid, System.IO.MemoryMappedFiles.MemoryMappedFile>();
        var accessors = new Dictionary<Guid, System.IO.MemoryMappedFiles.MemoryMappedViewAccessor>();
        foreach (var src in sources)
        {
            // A file that disappeared after indexing is skipped, and its lines fall back to empty
            // text.
            if (!File.Exists(src.FilePath)) continue;
            // Zero-length files are skipped because creating a mapping with capacity 0 requires a
            // file that is not empty.
            if (new FileInfo(src.FilePath).Length == 0) continue;
            var mmFile = System.IO.MemoryMappedFiles.MemoryMappedFile.CreateFromFile(
                src.FilePath, FileMode.Open, mapName: null, capacity: 0,
                access: System.IO.MemoryMappedFiles.MemoryMappedFileAccess.Read);
            mmFiles[src.Id] = mmFile;
            // An offset of 0 and size of 0 make the view cover the whole file.
            accessors[src.Id] = mmFile.CreateViewAccessor(0, 0, System.IO.MemoryMappedFiles.MemoryMappedFileAccess.Read);
        }

        return new HybridSessionStore(sessionId, db, dbPath, mmFiles, accessors, sources, templates, entities, lruCapacity);
    }

    // === ISessionStore implementation ===

    public Task<IReadOnlyList<LogSource>> GetSourcesAsync(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // Returns the same list instance given to CreateAsync; nothing is read from the Sources
        // table.
        return Task.FromResult(_sources);
    }

    public async IAsyncEnumerable<LogLine> GetLinesAsync(
        LineFilter filter,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct)
    {
        // All matching rows are loaded up front, and text is read lazily per row as the caller
        // enumerates.
        var rows = await QueryLineRowsAsync(filter, ct).ConfigureAwait(false);
        foreach (var row in rows)
        {
            ct.ThrowIfCancellationRequested();
            var text = ReadLineText(row);
            // Stored timestamps are Unix milliseconds, so the value comes back at millisecond
            // precision with a zero offset.
            var timestampUtc = row.TimestampUtcMs is { } ms
                ? (DateTimeOffset?)DateTimeOffset.FromUnixTimeMilliseconds(ms)
                : null;
            var severity = row.Severity is { } sevInt
                ? (Severity?)sevInt
                : null;
            yield return new LogLine(
                new LineRef(row.SourceId, row.LineNumber),
                text,
                timestampUtc,
                TimestampRaw: null,
                severity,
                row.TemplateId);
        }
    }

    public Task<IReadOnlyList<Template>> GetTemplatesAsync(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        return Task.FromResult(_templates);
    }

    public Task<IReadOnlyList<Entity>> GetEntitiesAsync(string? type, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // Type matching is ordinal and case-sensitive; a null type returns the whole list without
        // copying it.
        IReadOnlyList<Entity> result = type is not null
            ? _entities.Where(e => string.Equals(e.Type, type, StringComparison.Ordinal)).ToList()
            : _entities;
        return Task.FromResult(result);
    }

    public async Task<IReadOnlyList<TimelineBucket>> GetTimelineAsync(TimeSpan bucketSize, CancellationToken ct)
    {
        if (bucketSize <= TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(bucketSize), "Bucket size must be positive.");

        ct.ThrowIfCancellationRequested();
        // Timestamps and bucket width are both in milliseconds, so bucket keys can be computed
        // with integer arithmetic.
        var bucketMs = (long)bucketSize.TotalMilliseconds;
        var rows = await _db.QueryAsync<TimestampRowDto>(
            """
            SELECT SourceId, TimestampUtc, Severity
            FROM Lines
            WHERE TimestampUtc IS NOT NULL
            ORDER BY TimestampUtc
            """).ConfigureAwait(false);

        var buckets = new Dictionary<long, (Dictionary<Guid, int> perSource, Dictionary<Severity, int> perSev)>();
        foreach (var row in rows)
        {
            ct.ThrowIfCancellationRequested();
            // Floors each timestamp to the start of its bucket: with a one-minute bucket, 60000
            // ms, a timestamp of 125000 becomes (125000 / 60000) * 60000 = 120000.
            var key = (row.TimestampUtc / bucketMs) * bucketMs;
            if (!buckets.TryGetValue(key, out var current))
            {
                current = (new Dictionary<Guid, int>(), new Dictionary<Severity, int>());
                buckets[key] = current;
            }

            var sid = new Guid(row.SourceId);
            // Counts every timestamped line for its source, including lines with no severity;
            // severity counts below only include lines whose severity is set.
            current.perSource[sid] = current.perSource.GetValueOrDefault(sid, 0) + 1;
            if (row.Severity is { } sevInt)
            {
                var sev = (Severity)sevInt;
                current.perSev[sev] = current.perSev.GetValueOrDefault(sev, 0) + 1;
            }
        }

        // Only buckets that contain at least one line are returned, so gaps in the timeline have
        // no empty entries; the dictionary is sorted here because it does not keep insertion
        // order.
        return buckets
            .OrderBy(kv => kv.Key)
            .Select(kv =>
            {
                var start = DateTimeOffset.FromUnixTimeMilliseconds(kv.Key);
                return new TimelineBucket(
                    start, start + bucketSize,
                    kv.Value.perSource,
                    kv.Value.perSev,
                    Array.Empty<int>());
            })
            .ToList();
    }

    public async Task<IReadOnlyList<LineRef>> SearchAsync(string query, bool regex, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(query);

        var results = new List<LineRef>();
        Regex? pattern = regex
            ? new Regex(query, RegexOptions.IgnoreCase | RegexOptions.Compiled, RegexTimeout)
            : null;

        // A default filter selects every line, so each search reads the text of every line through
        // ReadLineText and fills the cache as it goes.
        var rows = await QueryLineRowsAsync(new LineFilter(), ct).ConfigureAwait(false);
        foreach (var row in rows)
        {
            ct.ThrowIfCancellationRequested();
            var text = ReadLineText(row);
            // When no regex was built, pattern is null and the null-coalescing falls back to a
            // case-insensitive substring test.
            var match = pattern?.IsMatch(text) ?? text.Contains(query, StringComparison.OrdinalIgnoreCase);
            if (match)
            {
                results.Add(new LineRef(row.SourceId, row.LineNumber));
            }
        }

        return results;
    }

    public async Task<IReadOnlyList<LineRef>> FilterAsync(LineFilter filter, CancellationToken ct)
    {
        var rows = await QueryLineRowsAsync(filter, ct).ConfigureAwait(false);
        // Uses the same query and ordering as GetLinesAsync but never reads line text.
        return rows.Select(r => new LineRef(r.SourceId, r.LineNumber)).ToList();
    }

    public async Task<IReadOnlyList<LineRef>> FindEventsNearTimeAsync(
        DateTimeOffset anchorUtc, TimeSpan window, CancellationToken ct)
    {
        // Both bounds are inclusive: an anchor of 10:00 with a five-minute window returns lines
        // stamped from 9:55 through 10:05; lines with no timestamp never match.
        var from = anchorUtc.Subtract(window).ToUnixTimeMilliseconds();
        var to = anchorUtc.Add(window).ToUnixTimeMilliseconds();
        var rows = await _db.QueryAsync<RefRowDto>(
            """
            SELECT SourceId, LineNumber
            FROM Lines
            WHERE TimestampUtc >= @From AND TimestampUtc <= @To
            ORDER BY TimestampUtc
            """, new { From = from, To = to }).ConfigureAwait(false);

        return rows.Select(r => new LineRef(new Guid(r.SourceId), r.LineNumber)).ToList();
    }

    public async ValueTask DisposeAsync()
    {
        // Views are released before the mappings they were created from.
        foreach (var accessor in _accessors.Values)
        {
            accessor.Dispose();
        }
        foreach (var mmFile in _mmFiles.Values)
        {
            mmFile.Dispose();
        }

        // The connection is closed before deleting, since the database file is still open while it
        // is in use.
        await _db.DisposeAsync().ConfigureAwait(false);

        try
        {
            if (File.Exists(_dbPath))
            {
                File.Delete(_dbPath);
            }
        }
        catch (IOException)
        {
            // Temp cleanup may fail if the file is locked — session is over regardless.
        }
    }

    // === Private helpers ===

    private string ReadLineText(LineRow row)
    {
        // A cache hit returns before the accessor is checked, so text read once keeps being served
        // from the cache.
        var key = (row.SourceId, row.LineNumber);
        if (_textCache.TryGet(key, out var cached))
        {
            return cached;
        }

        // A line with length 0 is empty text whether it was really empty or had no offset entry.
        if (!_accessors.TryGetValue(row.SourceId, out var accessor) || row.ByteLength == 0)
        {
            return string.Empty;
        }

        var buffer = new byte[row.ByteLength];
        // The offset and length come from BuildLineIndex and exclude the line ending, so the text
        // has no trailing CR or LF.
        accessor.ReadArray(row.ByteOffset, buffer, 0, row.ByteLength);
        var text = Encoding.UTF8.GetString(buffer);
        _textCache.Set(key, text);
        return text;
    }

    private async Task<IReadOnlyList<LineRow>> QueryLineRowsAsync(LineFilter filter, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();

        var conditions = new List<string>();
        var p = new DynamicParameters();

        // Each filter part adds one condition and its bound parameter; parts left null add
        // nothing, so an empty filter yields no WHERE clause at all.
        if (filter.From is { } from)
        {
            conditions.Add("TimestampUtc >= @From");
            p.Add("From", from.ToUnixTimeMilliseconds());
        }
        if (filter.To is { } to)
        {
            // The upper bound is exclusive here, unlike FindEventsNearTimeAsync; when any time
            // bound is set, lines with a null timestamp drop out because the comparison with NULL
            // is not true.
            conditions.Add("TimestampUtc < @To");
            p.Add("To", to.ToUnixTimeMilliseconds());
        }
        if (filter.MinSeverity is { } sev)
        {
            // Compares the stored integer value of the enum; rows with a null severity drop out
            // when this condition is present.
            conditions.Add("Severity >= @MinSev");
            p.Add("MinSev", (int)sev);
        }
        if (filter.TemplateId is { } tpl)
        {
            conditions.Add("TemplateId = @TplId");
            p.Add("TplId", tpl);
        }

        var where = conditions.Count > 0 ? "WHERE " + string.Join(" AND ", conditions) : string.Empty;
        var sql =
            "SELECT SourceId, LineNumber, ByteOffset, ByteLength, TimestampUtc, Severity, TemplateId\n"
            + "FROM Lines\n" + where + "\nORDER BY SourceId, LineNumber";

        var dtos = await _db.QueryAsync<LineRowDto>(sql, p).ConfigureAwait(false);
        var rows = dtos.Select(r => new LineRow(
            new Guid(r.SourceId), r.LineNumber, r.ByteOffset, r.ByteLength,
            r.TimestampUtc, r.Severity, r.TemplateId)).ToList();

        // Source filter applied in memory after SQL.
        if (filter.SourceIds is { Count: > 0 } sources)
        {
            var allowed = new HashSet<Guid>();
            foreach (var sid in sources)
            {
                allowed.Add(sid);
            }
            rows = rows.Where(r => allowed.Contains(r.SourceId)).ToList();
        }

        return rows;
    }

    private static async Task ApplySchemaAsync(SqliteConnection db, CancellationToken ct)
    {
        // WITHOUT ROWID with a composite primary key means a duplicate source and line number pair
        // fails the insert, which rolls back the whole line transaction.
        await db.ExecuteAsync(new CommandDefinition("""
            CREATE TABLE Lines (
                SourceId     BLOB    NOT NULL,
                LineNumber   INTEGER NOT NULL,
                ByteOffset   INTEGER NOT NULL,
                ByteLength   INTEGER NOT NULL,
                TimestampUtc INTEGER,
                Severity     INTEGER,
                TemplateId   INTEGER,
                PRIMARY KEY (SourceId, LineNumber)
            ) WITHOUT ROWID;

            CREATE INDEX IX_Lines_Timestamp ON Lines(TimestampUtc);
            CREATE INDEX IX_Lines_Template  ON Lines(TemplateId);
            CREATE INDEX IX_Lines_Severity  ON Lines(Severity);

            CREATE TABLE Sources (
                SourceId    BLOB    NOT NULL PRIMARY KEY,
                FilePath    TEXT    NOT NULL,
                DisplayName TEXT    NOT NULL,
                Format      TEXT    NOT NULL,
                ByteLength  INTEGER NOT NULL,
                LineCount   INTEGER NOT NULL
            );

            CREATE TABLE Templates (
                Id              INTEGER NOT NULL PRIMARY KEY,
                Pattern         TEXT    NOT NULL,
                OccurrenceCount INTEGER NOT NULL,
                Severity        INTEGER
            );

            CREATE TABLE Entities (
                Id               INTEGER NOT NULL PRIMARY KEY,
                Type             TEXT    NOT NULL,
                Value            TEXT    NOT NULL,
                FirstSeenUtc     INTEGER,
                LastSeenUtc      INTEGER,
                TotalOccurrences INTEGER NOT NULL
            );
            """, cancellationToken: ct)).ConfigureAwait(false);
    }

    private static async Task InsertLinesAsync(
        SqliteConnection db,
        IReadOnlyList<LogLine> lines,
        Dictionary<Guid, (long offset, int length)[]> offsetMaps,
        CancellationToken ct)
    {
        await using var tx = await db.BeginTransactionAsync(ct).ConfigureAwait(false);
        try
        {
            foreach (var line in lines)
            {
                ct.ThrowIfCancellationRequested();
                var sid = line.Ref.SourceId;
                var lineNum = line.Ref.LineNumber;

                var byteOffset = 0L;
                var byteLength = 0;
                if (offsetMaps.TryGetValue(sid, out var map))
                {
                    var idx = lineNum - 1; // 1-based → 0-based
                    if (idx >= 0 && idx < map.Length)
                    {
                        (byteOffset, byteLength) = map[idx];
                    }
                }

                await db.ExecuteAsync(new CommandDefinition("""
                    INSERT INTO Lines (SourceId, LineNumber, ByteOffset, ByteLength, TimestampUtc, Severity, TemplateId)
                    VALUES (@SourceId, @LineNumber, @ByteOffset, @ByteLength, @TimestampUtc, @Severity, @TemplateId)
                    """, new
                {
                    SourceId = sid.ToByteArray(),
                    LineNumber = lineNum,
                    ByteOffset = byteOffset,
                    ByteLength = byteLength,
                    TimestampUtc = line.TimestampUtc?.ToUnixTimeMilliseconds(),
                    Severity = line.Severity is { } s ? (int?)s : null,
                    line.TemplateId,
                }, tx, cancellationToken: ct)).ConfigureAwait(false);
            }

            await tx.CommitAsync(ct).ConfigureAwait(false);
        }
        catch
        {
            // Rolling back leaves no partial set of lines; the exception then reaches
            // CreateAsync's cleanup.
            await tx.RollbackAsync(ct).ConfigureAwait(false);
            throw;
        }
    }

    private static async Task InsertSourcesAsync(SqliteConnection db, IReadOnlyList<LogSource> sources, CancellationToken ct)
    {
        foreach (var src in sources)
        {
            ct.ThrowIfCancellationRequested();
            await db.ExecuteAsync(new CommandDefinition("""
                INSERT INTO Sources (SourceId, FilePath, DisplayName, Format, ByteLength, LineCount)
                VALUES (@SourceId, @FilePath, @DisplayName, @Format, @ByteLength, @LineCount)
                """, new { SourceId = src.Id.ToByteArray(), src.FilePath, src.DisplayName, src.Format, src.ByteLength, src.LineCount },
                cancellationToken: ct)).ConfigureAwait(false);
        }
    }

    private static async Task InsertTemplatesAsync(SqliteConnection db, IReadOnlyList<Template> templates, CancellationToken ct)
    {
        foreach (var t in templates)
        {
            ct.ThrowIfCancellationRequested();
            await db.ExecuteAsync(new CommandDefinition("""
                INSERT INTO Templates (Id, Pattern, OccurrenceCount, Severity)
                VALUES (@Id, @Pattern, @OccurrenceCount, @Severity)
                """, new { t.Id, t.Pattern, t.OccurrenceCount, Severity = t.Severity is { } s ? (int?)s : null },
                cancellationToken: ct)).ConfigureAwait(false);
        }
    }

    private static async Task InsertEntitiesAsync(SqliteConnection db, IReadOnlyList<Entity> entities, CancellationToken ct)
    {
        for (var i = 0; i < entities.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            var e = entities[i];
            await db.ExecuteAsync(new CommandDefinition("""
                INSERT INTO Entities (Id, Type, Value, FirstSeenUtc, LastSeenUtc, TotalOccurrences)
                VALUES (@Id, @Type, @Value, @FirstSeenUtc, @LastSeenUtc, @TotalOccurrences)
                """, new
            {
                Id = i,
                e.Type,
                e.Value,
                FirstSeenUtc = e.FirstSeenUtc.ToUnixTimeMilliseconds(),
                LastSeenUtc = e.LastSeenUtc.ToUnixTimeMilliseconds(),
                e.TotalOccurrences,
            }, cancellationToken: ct)).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Scans the file for newlines and returns (byteOffset, byteLength) per line in file order.
    /// This offset map is stored in SQLite so line retrieval can seek directly.
    /// </summary>
    private static (long offset, int length)[] BuildLineIndex(string filePath)
    {
        var offsets = new List<(long, int)>();
        // Reads the file byte by byte through a 64 KB buffer, so lines are split on raw bytes and
        // multi-byte UTF-8 text needs no decoding.
        using var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024);

        long lineOffset = 0;
        long pos = 0;
        byte prev = 0;

        int b;
        while ((b = fs.ReadByte()) != -1)
        {
            var current = (byte)b;
            if (current == (byte)'\n')
            {
                // A CR right before the LF is left out of the length, so CRLF and LF files give
                // the same text. For example, with "ab\r\ncd" the LF sits at position 3 after a
                // CR, which gives line (0, 2), and the next line starts at position 4.
                var textEnd = prev == (byte)'\r' ? pos - 1 : pos;
                var length = (int)(textEnd - lineOffset);
                offsets.Add((lineOffset, length));
                // The next line starts just past the LF.
                lineOffset = pos + 1;
            }

            prev = current;
            pos++;
        }

        // Final line without trailing newline.
        if (lineOffset < pos)
        {
            // Continuing that example, the loop ends at pos 6 with lineOffset 4, so the final
            // unterminated line is (4, 2); a file ending in a newline adds no empty last line.
            var textEnd = prev == (byte)'\r' ? pos - 1 : pos;
            var length = (int)(textEnd - lineOffset);
            offsets.Add((lineOffset, length));
        }

        return offsets.ToArray();
    }

    // === Dapper DTOs ===

    private sealed class LineRowDto
    {
        /// <summary>
        /// Dapper maps the BLOB column to this byte array, which is turned into a Guid when the row
        /// is built.
        /// </summary>
        public byte[] SourceId { get; init; } = Array.Empty<byte>();
        public long LineNumber { get; init; }
        public long ByteOffset { get; init; }
        public int ByteLength { get; init; }
        public long? TimestampUtc { get; init; }
        public int? Severity { get; init; }
        public int? TemplateId { get; init; }
    }

    /// <summary>
    /// Holds the decoded form of a Lines row that ReadLineText and the query methods work with,
    /// with the source already turned into a Guid.
    /// </summary>
    private sealed record LineRow(
        Guid SourceId,
        long LineNumber,
        long ByteOffset,
        int ByteLength,
        long? TimestampUtcMs,
        int? Severity,
        int? TemplateId);

    private sealed class TimestampRowDto
    {
        public byte[] SourceId { get; init; } = Array.Empty<byte>();
        /// <summary>
        /// Not nullable because the timeline query only selects rows whose timestamp is not null.
        /// </summary>
        public long TimestampUtc { get; init; }
        public int? Severity { get; init; }
    }

    private sealed class RefRowDto
    {
        public byte[] SourceId { get; init; } = Array.Empty<byte>();
        public long LineNumber { get; init; }
    }
}
