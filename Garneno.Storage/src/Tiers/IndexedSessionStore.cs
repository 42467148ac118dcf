using System.Text.Json;

using DuckDB.NET.Data;

using Garneno.Core.Models;
using Garneno.Core.Sessions;
using Garneno.Core.Sketches;

namespace Garneno.Storage.Tiers;

/// <summary>
/// An <see cref="ISessionStore"/> backed by a single file-based <c>DuckDB</c> database that lives in the system
/// temp directory. Built once at <see cref="CreateAsync"/> time by streaming the parsed input into two tables
/// (<c>lines</c>, <c>sources</c>) plus the supporting <c>templates</c> and <c>entities</c> tables, then exposing
/// the usual query surface (sources / line scan / templates / entities / timeline / search / filter) as SQL.
/// </summary>
/// <remarks>
/// <para>
/// DuckDB was chosen over SQLite for the indexed tier because the query patterns the indexed tier serves
/// (full-text scans, ordered per-source streams, time-range filters, anchor-window searches) are columnar
/// scans that DuckDB executes faster than SQLite's row-at-a-time engine, and it offers a case-insensitive
/// <c>ILIKE</c>.
/// </para>
/// <para>
/// Lifetime management: the DuckDB file plus its companion <c>.wal</c> file are deleted on
/// <see cref="DisposeAsync"/>. The owning analysis session is responsible for disposing the store as part of
/// its own teardown.
/// </para>
/// <para>
/// The sketch statistics are computed over the input at construction time and exposed through direct
/// getters; they are NOT mapped onto the <see cref="ISessionStore"/> interface and are therefore
/// consumed by call sites that have a strongly-typed reference to <see cref="IndexedSessionStore"/>.
/// </para>
/// </remarks>
public sealed class IndexedSessionStore : ISessionStore, IAsyncDisposable
{
    // `Regex.IsMatch` with no explicit timeout has no protection against catastrophic backtracking (ReDoS)
    // against malicious patterns. Bound every regex evaluation we run.
    private static readonly TimeSpan RegexTimeout = TimeSpan.FromSeconds(5);

    private readonly DuckDBConnection _db;
    private readonly string _dbPath;
    private readonly IReadOnlyList<LogSource> _sources;
    private readonly IReadOnlyList<Template> _templates;
    private readonly IReadOnlyList<Entity> _entities;
    private readonly HyperLogLog _entityCardinality;
    private readonly CountMinSketch _entityTypeFrequency;
    private readonly TDigest _timestampDigest;

    /// <inheritdoc />
    public TierMode Tier => TierMode.Indexed;

    /// <inheritdoc />
    public Guid SessionId { get; }

    private IndexedSessionStore(
        Guid sessionId,
        DuckDBConnection db,
        string dbPath,
        IReadOnlyList<LogSource> sources,
        IReadOnlyList<Template> templates,
        IReadOnlyList<Entity> entities,
        HyperLogLog entityCardinality,
        CountMinSketch entityTypeFrequency,
        TDigest timestampDigest)
    {
        SessionId = sessionId;
        _db = db;
        _dbPath = dbPath;
        _sources = sources;
        _templates = templates;
        _entities = entities;
        _entityCardinality = entityCardinality;
        _entityTypeFrequency = entityTypeFrequency;
        _timestampDigest = timestampDigest;
    }

    // --------------------------------------------------------------------
    // Sketch accessors – used by sketch-aware call sites that hold a
    // strongly-typed IndexedSessionStore reference.
    // --------------------------------------------------------------------

    /// <summary>Returns the HyperLogLog cardinality estimate over the distinct entity values.</summary>
    public long GetEstimatedEntityCardinality() => _entityCardinality.EstimateCardinality();

    /// <summary>Returns the Count-Min-Sketch frequency estimate for the named entity type.</summary>
    public long GetEstimatedEntityTypeFrequency(string entityType) =>
        _entityTypeFrequency.EstimateFrequency(entityType);

    /// <summary>Returns the t-digest 0..1 quantile of the indexed lines' Unix-millisecond timestamps.</summary>
    public double GetTimestampQuantile(double q) => _timestampDigest.GetQuantile(q);

    /// <summary>
    /// Probes whether the native DuckDB library can be loaded by opening a throwaway in-memory connection.
    /// </summary>
    public static bool IsNativeLibraryAvailable()
    {
        // Any failure to open, not only a missing native library, is reported as unavailable.
        try
        {
            // An in-memory database is used so the probe leaves no file behind.
            using var probe = new DuckDBConnection("DataSource=:memory:");
            probe.Open();
            return true;
        }
        catch (DllNotFoundException)
        {
            return false;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Build the indexed-tier store by persisting the input into a fresh <c>DuckDB</c> file under
    /// <see cref="Path.GetTempPath"/>. Computed sketches (entity cardinality, entity-type frequency,
    /// timestamp quantile) are stored on the returned instance and exposed via getter methods.
    /// </summary>
    /// <param name="sessionId">Stable identifier the caller uses to correlate the session.</param>
    /// <param name="sources">Ordered source descriptors. Index = ordinal, identical to <see cref="Template"/> indexing.</param>
    /// <param name="lines">Materialised parsed lines in (Source ordinal, LineNumber) order.</param>
    /// <param name="templates">Detected templates with monotonic 0..N-1 Ids.</param>
    /// <param name="entities">Detected entities with monotonic 0..N-1 Ids.</param>
    /// <param name="duckDbMemoryLimit">Optional DuckDB <c>memory_limit</c> value applied before any table is created.</param>
    /// <param name="ct">Cancellation.</param>
    public static async Task<IndexedSessionStore> CreateAsync(
        Guid sessionId,
        IReadOnlyList<LogSource> sources,
        IReadOnlyList<LogLine> lines,
        IReadOnlyList<Template> templates,
        IReadOnlyList<Entity> entities,
        string? duckDbMemoryLimit = null,
        CancellationToken ct = default)
    {
        // All four inputs are required; an empty list is accepted and simply yields an empty table
        // and empty sketches.
        ArgumentNullException.ThrowIfNull(sources);
        ArgumentNullException.ThrowIfNull(lines);
        ArgumentNullException.ThrowIfNull(templates);
        ArgumentNullException.ThrowIfNull(entities);

        // One DuckDB file per session, placed in the system temp dir.
        var dbPath = Path.Combine(Path.GetTempPath(), $"garneno-indexed-{sessionId:N}.duckdb");
        // The file name is derived from the session id, so two stores opened with the same id at
        // once would point at the same file.
        var db = new DuckDBConnection($"DataSource={dbPath}");
        try
        {
            await db.OpenAsync(ct).ConfigureAwait(false);

            // Apply the caller's memory cap BEFORE we create any tables or run any bulk insert, so the appender
            // and the per-row INSERTs are themselves bounded.
            if (duckDbMemoryLimit is not null)
            {
                await using var memCmd = db.CreateCommand();
                // The limit is embedded in a SQL string literal rather than bound as a parameter, so
                // single quotes are doubled to keep it inside the literal: a'b becomes 'a''b'.
                memCmd.CommandText = $"SET memory_limit='{duckDbMemoryLimit.Replace("'", "''", StringComparison.Ordinal)}';";
                await memCmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            }

            // Tables must exist before the appender below is created against "lines".
            await ApplySchemaAsync(db, ct).ConfigureAwait(false);

            // Bulk-insert lines through a DuckDB appender: it avoids the per-row command cost of a naive
            // `INSERT INTO ...`.
            ct.ThrowIfCancellationRequested();
            // Disposing the appender at the end of this block closes it and writes its buffered rows,
            // so the lines are in the table before the other inserts and before any query runs.
            using (var appender = db.CreateAppender("lines"))
            {
                foreach (var line in lines)
                {
                    ct.ThrowIfCancellationRequested();
                    // Values must be appended in the exact column order of the lines table: source_id,
                    // line_number, text, timestamp_utc, severity, template_id. A skipped or reordered
                    // value shifts every later column.
                    var row = appender.CreateRow()
                        .AppendValue(line.Ref.SourceId.ToString("N"))
                        .AppendValue(line.Ref.LineNumber)
                        .AppendValue(line.Text);

                    // Each nullable column still needs an explicit null append to keep the row's
                    // column positions aligned.
                    if (line.TimestampUtc is null)
                    {
                        row.AppendNullValue();
                    }
                    else
                    {
                        // Timestamps are stored as Unix milliseconds, so sub-millisecond precision is
                        // dropped on the way in.
                        row.AppendValue(line.TimestampUtc.Value.ToUnixTimeMilliseconds());
                    }

                    if (line.Severity is null)
                    {
                        row.AppendNullValue();
                    }
                    else
                    {
                        row.AppendValue((int)line.Severity.Value);
                    }

                    if (line.TemplateId is null)
                    {
                        row.AppendNullValue();
                    }
                    else
                    {
                        row.AppendValue(line.TemplateId.Value);
                    }

                    row.EndRow();
                }
            }

            await InsertSourcesAsync(db, sources, ct).ConfigureAwait(false);
            await InsertTemplatesAsync(db, templates, ct).ConfigureAwait(false);
            await InsertEntitiesAsync(db, entities, ct).ConfigureAwait(false);
        }
        catch
        {
            // Release the connection and remove the partially built file so the session id can be reused.
            await db.DisposeAsync().ConfigureAwait(false);
            try
            {
                File.Delete(dbPath);
                File.Delete(dbPath + ".wal");
            }
            catch (IOException)
            {
                // Best-effort cleanup; nothing to do.
            }

            throw;
        }

        // ----- Build the sketches in memory so the UX layer can surface estimates cheaply. -----
        // Entity sketches: HLL over the entity values and CMS frequency per entity type, with one-pass
        // inserts over the entity list. The TDigest is fed each line's timestamp (Unix-millisecond) once.
        var entityCardinality = new HyperLogLog();
        var entityTypeFrequency = new CountMinSketch();
        var timestampDigest = new TDigest();

        foreach (var entity in entities)
        {
            entityCardinality.Add(entity.Value);
            // Each type is weighted by its total occurrences rather than counted once per entity,
            // so the frequency estimate approximates how often a type appears, not how many
            // distinct entities it has.
            entityTypeFrequency.Add(entity.Type, entity.TotalOccurrences);
        }

        // Lines without a timestamp are skipped, so quantiles describe only the timestamped lines;
        // with no timestamped lines the digest stays empty.
        foreach (var line in lines)
        {
            if (line.TimestampUtc is { } ts)
            {
                // The digest sees the same Unix-millisecond values as the timestamp_utc column, so
                // its quantiles can be compared directly with that column.
                timestampDigest.Add(ts.ToUnixTimeMilliseconds(), 1);
            }
        }

        return new IndexedSessionStore(
            sessionId,
            db,
            dbPath,
            sources,
            templates,
            entities,
            entityCardinality,
            entityTypeFrequency,
            timestampDigest);
    }

    // --------------------------------------------------------------------
    // Schema management
    // --------------------------------------------------------------------

    private static async Task ApplySchemaAsync(DuckDBConnection db, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // All tables and indexes are created in one command; the file is expected to be fresh, so
        // a leftover file from the same session id would make CREATE TABLE fail.
        await using var cmd = db.CreateCommand();
        cmd.CommandText =
            """
            CREATE TABLE lines (
                source_id     VARCHAR  NOT NULL,
                line_number   BIGINT   NOT NULL,
                text          VARCHAR  NOT NULL,
                timestamp_utc BIGINT,
                severity      INTEGER,
                template_id   INTEGER
            );

            CREATE INDEX idx_lines_ts      ON lines(timestamp_utc);
            CREATE INDEX idx_lines_src_ln  ON lines(source_id, line_number);
            CREATE INDEX idx_lines_template ON lines(template_id);

            CREATE TABLE sources (
                source_id    VARCHAR NOT NULL PRIMARY KEY,
                file_path    VARCHAR NOT NULL,
                display_name VARCHAR NOT NULL,
                format       VARCHAR NOT NULL,
                byte_length  BIGINT  NOT NULL,
                line_count   BIGINT  NOT NULL
            );

            CREATE TABLE templates (
                id               INTEGER NOT NULL PRIMARY KEY,
                pattern          VARCHAR NOT NULL,
                occurrence_count BIGINT  NOT NULL,
                severity         INTEGER
            );

            CREATE TABLE entities (
                id               INTEGER NOT NULL PRIMARY KEY,
                type             VARCHAR NOT NULL,
                value            VARCHAR NOT NULL,
                first_seen_utc   BIGINT,
                last_seen_utc    BIGINT,
                total_occurrences BIGINT NOT NULL
            );
            """;
        await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    private static async Task InsertSourcesAsync(
        DuckDBConnection db,
        IReadOnlyList<LogSource> sources,
        CancellationToken ct)
    {
        // One parameterised INSERT per source; source and template lists are expected to be small
        // next to the line count, which goes through the appender instead.
        foreach (var source in sources)
        {
            ct.ThrowIfCancellationRequested();
            await using var cmd = db.CreateCommand();
            cmd.CommandText =
                """
                INSERT INTO sources (source_id, file_path, display_name, format, byte_length, line_count)
                VALUES ($source_id, $file_path, $display_name, $format, $byte_length, $line_count)
                """;
            cmd.Parameters.Add(new DuckDBParameter("source_id", source.Id.ToString("N")));
            cmd.Parameters.Add(new DuckDBParameter("file_path", source.FilePath));
            cmd.Parameters.Add(new DuckDBParameter("display_name", source.DisplayName));
            cmd.Parameters.Add(new DuckDBParameter("format", source.Format));
            cmd.Parameters.Add(new DuckDBParameter("byte_length", source.ByteLength));
            cmd.Parameters.Add(new DuckDBParameter("line_count", source.LineCount));
            await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }
    }

    private static async Task InsertTemplatesAsync(
        DuckDBConnection db,
        IReadOnlyList<Template> templates,
        CancellationToken ct)
    {
        foreach (var template in templates)
        {
            ct.ThrowIfCancellationRequested();
            await using var cmd = db.CreateCommand();
            cmd.CommandText =
                """
                INSERT INTO templates (id, pattern, occurrence_count, severity)
                VALUES ($id, $pattern, $occurrence_count, $severity)
                """;
            cmd.Parameters.Add(new DuckDBParameter("id", template.Id));
            cmd.Parameters.Add(new DuckDBParameter("pattern", template.Pattern));
            cmd.Parameters.Add(new DuckDBParameter("occurrence_count", (long)template.OccurrenceCount));
            cmd.Parameters.Add(new DuckDBParameter(
                "severity",
                template.Severity is { } s ? (object)(int)s : DBNull.Value));
            await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }
    }

    private static async Task InsertEntitiesAsync(
        DuckDBConnection db,
        IReadOnlyList<Entity> entities,
        CancellationToken ct)
    {
        for (var i = 0; i < entities.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            var entity = entities[i];
            await using var cmd = db.CreateCommand();
            cmd.CommandText =
                """
                INSERT INTO entities (id, type, value, first_seen_utc, last_seen_utc, total_occurrences)
                VALUES ($id, $type, $value, $first_seen_utc, $last_seen_utc, $total_occurrences)
                """;
            // The stored id is the entity's position in the list, not a value read from the
            // entity, so the list order defines the ids: the third entity gets id 2.
            cmd.Parameters.Add(new DuckDBParameter("id", i));  // stable 0..N-1 ids.
            cmd.Parameters.Add(new DuckDBParameter("type", entity.Type));
            cmd.Parameters.Add(new DuckDBParameter("value", entity.Value));
            // First and last seen are stored as Unix milliseconds, matching the lines table.
            cmd.Parameters.Add(new DuckDBParameter("first_seen_utc", entity.FirstSeenUtc.ToUnixTimeMilliseconds()));
            cmd.Parameters.Add(new DuckDBParameter("last_seen_utc", entity.LastSeenUtc.ToUnixTimeMilliseconds()));
            cmd.Parameters.Add(new DuckDBParameter("total_occurrences", (long)entity.TotalOccurrences));
            await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }
    }

    // --------------------------------------------------------------------
    // ISessionStore implementation
    // --------------------------------------------------------------------

    /// <inheritdoc />
    public Task<IReadOnlyList<LogSource>> GetSourcesAsync(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // Sources, templates and entities are returned from the in-memory lists captured at
        // construction, not read back from the database.
        return Task.FromResult(_sources);
    }

    /// <inheritdoc />
    public async IAsyncEnumerable<LogLine> GetLinesAsync(
        LineFilter filter,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // The SELECT column order produced here must match the ordinals read in ReadLineRow.
        var (sql, parameters) = BuildLineQuery(filter);

        await using var cmd = _db.CreateCommand();
        cmd.CommandText = sql;
        foreach (var p in parameters)
        {
            cmd.Parameters.Add(p);
        }

        // The reader stays open for as long as the caller keeps enumerating; rows are streamed,
        // not buffered.
        await using var reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        while (await reader.ReadAsync(ct).ConfigureAwait(false))
        {
            ct.ThrowIfCancellationRequested();
            yield return ReadLineRow(reader);
        }
    }

    /// <inheritdoc />
    public Task<IReadOnlyList<Template>> GetTemplatesAsync(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        return Task.FromResult(_templates);
    }

    /// <inheritdoc />
    public Task<IReadOnlyList<Entity>> GetEntitiesAsync(string? type, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // Type matching is ordinal and case-sensitive; a null type returns the full list as is.
        IReadOnlyList<Entity> results = type is null
            ? _entities
            : _entities.Where(e => string.Equals(e.Type, type, StringComparison.Ordinal)).ToList();
        return Task.FromResult(results);
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<TimelineBucket>> GetTimelineAsync(TimeSpan bucketSize, CancellationToken ct)
    {
        // Zero and negative sizes are rejected because they would make the bucket arithmetic
        // meaningless.
        if (bucketSize <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(bucketSize), "Bucket size must be positive.");
        }

        ct.ThrowIfCancellationRequested();

        // Bucket on the Unix-millisecond timestamp column. We bring the (short) per-line timestamp/severity/source
        // tuple to the host and bucket in C#: DuckDB does the ORDER BY in-engine and C# does the cheap per-row
        // arithmetic.
        var bucketMs = (long)bucketSize.TotalMilliseconds;
        await using var cmd = _db.CreateCommand();
        cmd.CommandText =
            """
            SELECT source_id, timestamp_utc, severity
            FROM lines
            WHERE timestamp_utc IS NOT NULL
            ORDER BY timestamp_utc
            """;
        await using var reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);

        var buckets = new Dictionary<long, (Dictionary<Guid, int> PerSource, Dictionary<Severity, int> PerSeverity)>();
        while (await reader.ReadAsync(ct).ConfigureAwait(false))
        {
            ct.ThrowIfCancellationRequested();
            var sourceId = Guid.Parse(reader.GetString(0));
            var ts = reader.GetInt64(1);
            // Integer division snaps each timestamp to the start of its bucket; with a one-minute
            // bucket, 125000 ms becomes (125000 / 60000) * 60000 = 120000 ms.
            var bucketStart = (ts / bucketMs) * bucketMs;

            // Only buckets that contain at least one line are created, so gaps in the timeline
            // produce no entries.
            if (!buckets.TryGetValue(bucketStart, out var bucket))
            {
                bucket = (new Dictionary<Guid, int>(), new Dictionary<Severity, int>());
                buckets[bucketStart] = bucket;
            }

            // Every timestamped line counts toward its source, but only lines with a stored
            // severity count toward the severity map.
            bucket.PerSource[sourceId] = bucket.PerSource.GetValueOrDefault(sourceId) + 1;
            if (!await reader.IsDBNullAsync(2, ct).ConfigureAwait(false))
            {
                var sev = (Severity)reader.GetInt32(2);
                bucket.PerSeverity[sev] = bucket.PerSeverity.GetValueOrDefault(sev) + 1;
            }
        }

        // Template ids live on the lines, not per-bucket, so TopTemplates is left empty.
        return buckets
            .OrderBy(kv => kv.Key)
            .Select(kv =>
            {
                var start = DateTimeOffset.FromUnixTimeMilliseconds(kv.Key);
                return new TimelineBucket(
                    start,
                    start + bucketSize,
                    kv.Value.PerSource,
                    kv.Value.PerSeverity,
                    Array.Empty<int>());
            })
            .ToList();
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<LineRef>> SearchAsync(string query, bool regex, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(query);
        ct.ThrowIfCancellationRequested();

        if (!regex)
        {
            // DuckDB's `ILIKE` is authoritative for the non-regex path. Two refinements:
            //
            //   1. Wildcard escape: user-typed `%` and `_` are LITERAL characters in a search box, never
            //      synthetic wildcards. Without escaping, a search for `100%` would match every line. We
            //      pick `!` as the ESCAPE char to sidestep the familiar `\\` double-backslash footgun in
            //      C# string literals.
            //
            //   2. Single-column predicate: keep the WHERE clause at the scan level so DuckDB can
            //      apply the predicate inline against the column data. The hit set returns only the two
            //      columns the LineRef needs.
            await using var cmd = _db.CreateCommand();
            cmd.CommandText =
                """
                SELECT source_id, line_number
                FROM lines
                WHERE text ILIKE $pattern ESCAPE '!'
                ORDER BY source_id, line_number
                """;
            // The escaped query is wrapped in % on both sides for a substring match; searching
            // 100% sends the pattern %100!%% and only the literal text matches.
            cmd.Parameters.Add(new DuckDBParameter("pattern", "%" + EscapeILike(query) + "%"));
            return await ReadLineRefsAsync(cmd, ct).ConfigureAwait(false);
        }

        // Regex path: stream every line from DuckDB and evaluate `Regex.IsMatch` in C#.
        var regexInstance = new System.Text.RegularExpressions.Regex(
            query,
            System.Text.RegularExpressions.RegexOptions.IgnoreCase
                | System.Text.RegularExpressions.RegexOptions.Compiled,
            RegexTimeout);

        await using var listCmd = _db.CreateCommand();
        listCmd.CommandText =
            """
            SELECT source_id, line_number, text
            FROM lines
            ORDER BY source_id, line_number
            """;
        await using var listReader = await listCmd.ExecuteReaderAsync(ct).ConfigureAwait(false);

        var regexResults = new List<LineRef>();
        while (await listReader.ReadAsync(ct).ConfigureAwait(false))
        {
            ct.ThrowIfCancellationRequested();
            var text = listReader.GetString(2);
            if (regexInstance.IsMatch(text))
            {
                regexResults.Add(new LineRef(Guid.Parse(listReader.GetString(0)), listReader.GetInt64(1)));
            }
        }

        return regexResults;
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<LineRef>> FilterAsync(LineFilter filter, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var (sql, parameters) = BuildRefQuery(filter);
        await using var cmd = _db.CreateCommand();
        cmd.CommandText = sql;
        foreach (var p in parameters)
        {
            cmd.Parameters.Add(p);
        }
        // Results are collected into a list, so the reader is closed before this method returns.
        return await ReadLineRefsAsync(cmd, ct).ConfigureAwait(false);
    }

    /// <inheritdoc />
    /// <remarks>
    /// Anchor-bounded search: returns every line whose timestamp falls within the closed
    /// <c>[anchor - window, anchor + window]</c> range, ordered by timestamp.
    /// </remarks>
    public async Task<IReadOnlyList<LineRef>> FindEventsNearTimeAsync(
        DateTimeOffset anchorUtc,
        TimeSpan window,
        CancellationToken ct)
    {
        // Both ends are inclusive here, unlike the From/To filters, whose upper bound is
        // exclusive.
        var fromMs = anchorUtc.Subtract(window).ToUnixTimeMilliseconds();
        var toMs = anchorUtc.Add(window).ToUnixTimeMilliseconds();

        await using var cmd = _db.CreateCommand();
        cmd.CommandText =
            """
            SELECT source_id, line_number
            FROM lines
            WHERE timestamp_utc >= $from AND timestamp_utc <= $to
            ORDER BY timestamp_utc
            """;
        cmd.Parameters.Add(new DuckDBParameter("from", fromMs));
        cmd.Parameters.Add(new DuckDBParameter("to", toMs));

        return await ReadLineRefsAsync(cmd, ct).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async ValueTask DisposeAsync()
    {
        // The connection is disposed first so the database file is released before the deletes
        // run.
        await _db.DisposeAsync().ConfigureAwait(false);
        // Only IOException is swallowed; other exceptions from the deletes reach the caller.
        try
        {
            if (File.Exists(_dbPath))
            {
                File.Delete(_dbPath);
            }

            // Also remove the WAL companion DuckDB leaves behind.
            var wal = _dbPath + ".wal";
            if (File.Exists(wal))
            {
                File.Delete(wal);
            }
        }
        catch (IOException)
        {
            // Best-effort cleanup; nothing to do.
        }
    }

    // --------------------------------------------------------------------
    // Query builders
    // --------------------------------------------------------------------

    private static (string Sql, DuckDBParameter[] Parameters) BuildLineQuery(LineFilter filter)
    {
        var predicates = new List<string>();
        var parameters = new List<DuckDBParameter>();

        if (filter.From is not null)
        {
            // From is inclusive and To is exclusive, so back-to-back ranges do not count a
            // boundary line twice.
            predicates.Add("timestamp_utc >= $from");
            parameters.Add(new DuckDBParameter("from", filter.From.Value.ToUnixTimeMilliseconds()));
        }

        if (filter.To is not null)
        {
            predicates.Add("timestamp_utc < $to");
            parameters.Add(new DuckDBParameter("to", filter.To.Value.ToUnixTimeMilliseconds()));
        }

        if (filter.MinSeverity is not null)
        {
            // When a minimum severity is set, lines with no severity are excluded, because NULL >=
            // x is not true.
            predicates.Add("severity >= $min_sev");
            parameters.Add(new DuckDBParameter("min_sev", (int)filter.MinSeverity.Value));
        }

        if (filter.TemplateId is not null)
        {
            predicates.Add("template_id = $tpl_id");
            parameters.Add(new DuckDBParameter("tpl_id", filter.TemplateId.Value));
        }

        // A null or empty source list applies no source restriction at all, rather than matching
        // nothing.
        if (filter.SourceIds is { Count: > 0 } ids)
        {
            // One placeholder per id is generated: two ids give "source_id IN ($src_0, $src_1)".
            // The names must match the parameters added in the loop below. InvariantCulture keeps
            // the digits culture-independent.
            var placeholders = ids
                .Select((id, i) => $"${string.Create(System.Globalization.CultureInfo.InvariantCulture, $"src_{i}")}")
                .ToList();
            predicates.Add($"source_id IN ({string.Join(", ", placeholders)})");
            for (var i = 0; i < ids.Count; i++)
            {
                parameters.Add(new DuckDBParameter(
                    string.Create(System.Globalization.CultureInfo.InvariantCulture, $"src_{i}"),
                    ids[i].ToString("N")));
            }
        }

        // With no predicates the query scans the whole table.
        var whereClause = predicates.Count > 0 ? "WHERE " + string.Join(" AND ", predicates) : string.Empty;
        var sql =
            $"""
            SELECT source_id, line_number, text, timestamp_utc, severity, template_id
            FROM lines
            {whereClause}
            ORDER BY source_id, line_number
            """;

        return (sql, parameters.ToArray());
    }

    /// <summary>
    /// The predicates here must be kept identical to BuildLineQuery, so that filtering and line
    /// scans return the same rows for the same filter.
    /// </summary>
    private static (string Sql, DuckDBParameter[] Parameters) BuildRefQuery(LineFilter filter)
    {
        // SELECT-only projection: filter-only consumers do not need text/timestamp/severity/template_id back.
        // BuildLineQuery carries the same WHERE clauses; only the column list narrows here.
        var predicates = new List<string>();
        var parameters = new List<DuckDBParameter>();

        if (filter.From is not null)
        {
            predicates.Add("timestamp_utc >= $from");
            parameters.Add(new DuckDBParameter("from", filter.From.Value.ToUnixTimeMilliseconds()));
        }

        if (filter.To is not null)
        {
            predicates.Add("timestamp_utc < $to");
            parameters.Add(new DuckDBParameter("to", filter.To.Value.ToUnixTimeMilliseconds()));
        }

        if (filter.MinSeverity is not null)
        {
            predicates.Add("severity >= $min_sev");
            parameters.Add(new DuckDBParameter("min_sev", (int)filter.MinSeverity.Value));
        }

        if (filter.TemplateId is not null)
        {
            predicates.Add("template_id = $tpl_id");
            parameters.Add(new DuckDBParameter("tpl_id", filter.TemplateId.Value));
        }

        if (filter.SourceIds is { Count: > 0 } ids)
        {
            var placeholders = ids
                .Select((id, i) => $"${string.Create(System.Globalization.CultureInfo.InvariantCulture, $"src_{i}")}")
                .ToList();
            predicates.Add($"source_id IN ({string.Join(", ", placeholders)})");
            for (var i = 0; i < ids.Count; i++)
            {
                parameters.Add(new DuckDBParameter(
                    string.Create(System.Globalization.CultureInfo.InvariantCulture, $"src_{i}"),
                    ids[i].ToString("N")));
            }
        }

        var whereClause = predicates.Count > 0 ? "WHERE " + string.Join(" AND ", predicates) : string.Empty;
        var sql =
            $"""
            SELECT source_id, line_number
            FROM lines
            {whereClause}
            ORDER BY source_id, line_number
            """;
        return (sql, parameters.ToArray());
    }

    private static LogLine ReadLineRow(System.Data.Common.DbDataReader reader)
    {
        // Ordinals 0 to 5 follow the SELECT list in BuildLineQuery.
        var sourceId = Guid.Parse(reader.GetString(0));
        var lineNumber = reader.GetInt64(1);
        var text = reader.GetString(2);
        var ts = reader.IsDBNull(3)
            ? default(DateTimeOffset?)
            : DateTimeOffset.FromUnixTimeMilliseconds(reader.GetInt64(3));
        var severity = reader.IsDBNull(4) ? default(Severity?) : (Severity)reader.GetInt32(4);
        var templateId = reader.IsDBNull(5) ? default(int?) : reader.GetInt32(5);

        return new LogLine(new LineRef(sourceId, lineNumber), text, ts, null, severity, templateId);
    }

    private static async Task<IReadOnlyList<LineRef>> ReadLineRefsAsync(
        DuckDBCommand cmd,
        CancellationToken ct)
    {
        await using var reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        var results = new List<LineRef>();
        while (await reader.ReadAsync(ct).ConfigureAwait(false))
        {
            ct.ThrowIfCancellationRequested();
            // Columns 0 and 1 must be source_id and line_number in every query passed here.
            results.Add(new LineRef(Guid.Parse(reader.GetString(0)), reader.GetInt64(1)));
        }
        return results;
    }

    // --------------------------------------------------------------------
    // Search helpers
    // --------------------------------------------------------------------

    private static string EscapeILike(string raw) =>
        raw.Replace("!", "!!", StringComparison.Ordinal)
           .Replace("%", "!%", StringComparison.Ordinal)
           .Replace("_", "!_", StringComparison.Ordinal);
}
