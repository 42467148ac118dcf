using System.Data.Common;
using System.Diagnostics;
using System.Globalization;
using System.Text.RegularExpressions;
using DuckDB.NET.Data;
using Garneno.Core.Models;

namespace Garneno.Analytics;

/// <summary>Pivot + Cross-Tab over a fully-materialised in-memory dataset.</summary>
public sealed partial class InMemoryAnalyticsService : IAnalyticsService, IDisposable
{
    // Row cap for RawSqlAsync; the truncated flag on SqlResult reports when it was hit.
    private const int SqlRowCap = 1000;

    /// <summary>
    /// Starts empty, so every query run before LoadAsync returns an empty result, not an error.
    /// </summary>
    private IReadOnlyList<LogLine> _lines = Array.Empty<LogLine>();
    private IReadOnlyDictionary<Guid, string> _sourceNames = new Dictionary<Guid, string>();
    private IReadOnlyDictionary<int, string> _templatePatterns = new Dictionary<int, string>();
    private IReadOnlyDictionary<string, IReadOnlyList<Entity>> _entitiesByType =
        new Dictionary<string, IReadOnlyList<Entity>>(StringComparer.Ordinal);

    // DuckDB connection cached lazily — RawSqlAsync rebuilds nothing on every call, only re-opens the
    // schema if LoadAsync was called after the last RawSqlAsync. Disposed alongside the service.
    private DuckDBConnection? _duck;
    private bool _disposed;

    // SQL safety regexes. Whole-word, case-insensitive, anywhere outside comments — the keyword
    // scan firewalls against statements such as "SELECT 1; DROP TABLE lines".
    [GeneratedRegex(
        @"\b(?:UPDATE|DELETE|INSERT|DROP|ALTER|CREATE|TRUNCATE|GRANT|REVOKE|ATTACH|DETACH|EXPORT|IMPORT|COPY|CALL|PRAGMA)\b",
        RegexOptions.IgnoreCase | RegexOptions.ExplicitCapture | RegexOptions.CultureInvariant,
        200)]
    private static partial Regex DangerousVerbsRegex();

    /// <summary>
    /// The third argument is a 200 ms match timeout; longer matches throw
    /// RegexMatchTimeoutException and do not return a partial result.
    /// String literals (plain, E'' and dollar-quoted) and quoted identifiers are matched
    /// alongside comments, so a comment marker inside quotes is kept as text rather than treated
    /// as the start of a comment.
    /// </summary>
    [GeneratedRegex(
        @"[Ee]'(?:[^'\\]|\\[\s\S]|'')*'|'(?:[^']|'')*'|""(?:[^""]|"""")*""|\$(?<tag>\w*)\$[\s\S]*?\$\k<tag>\$|--[^\r\n]*|/\*[\s\S]*?\*/",
        RegexOptions.ExplicitCapture | RegexOptions.CultureInvariant,
        200)]
    private static partial Regex LiteralOrCommentRegex();

    public Task LoadAsync(
        IReadOnlyList<LogLine> lines,
        IReadOnlyList<LogSource> sources,
        IReadOnlyList<Template>? templates = null,
        IReadOnlyList<Entity>? entities = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(lines);
        ArgumentNullException.ThrowIfNull(sources);

        _lines = lines;
        // ToDictionary throws ArgumentException if two sources share an Id.
        _sourceNames = sources.ToDictionary(s => s.Id, s => s.DisplayName);

        // Dispose the prior DuckDB connection so the next RawSqlAsync rebuilds against the new
        // dataset. Cheap when nothing was opened.
        _duck?.Dispose();
        _duck = null;

        // Patterns are stored truncated because they serve only as pivot and ranking keys.
        // Duplicate template Ids also throw here.
        _templatePatterns = templates == null
            ? new Dictionary<int, string>()
            : templates.ToDictionary(t => t.Id, t => TruncatePattern(t.Pattern));

        // Types are grouped ordinally, so "ipv4" and "IPv4" are separate buckets. EntityTypeFor
        // looks up the lowercase names.
        _entitiesByType = entities == null
            ? new Dictionary<string, IReadOnlyList<Entity>>(StringComparer.Ordinal)
            : entities
                .GroupBy(e => e.Type, StringComparer.Ordinal)
                .ToDictionary(g => g.Key, g => (IReadOnlyList<Entity>)[.. g], StringComparer.Ordinal);

        return Task.CompletedTask;
    }

    public Task<PivotResult> PivotAsync(
        PivotField rowField,
        PivotField colField,
        AnalyticsFilter? filter = null,
        CancellationToken cancellationToken = default)
        => Task.Run(() => PivotCore(rowField, colField, filter, cancellationToken), cancellationToken);

    private PivotResult PivotCore(
        PivotField rowField,
        PivotField colField,
        AnalyticsFilter? filter,
        CancellationToken cancellationToken)
    {
        // Each field is read once into a local, so the loop works on one list even if LoadAsync
        // replaces the fields while it runs.
        var snapshot = _lines;
        var sources = _sourceNames;
        var templates = _templatePatterns;

        var rowSelector = SelectorFor(rowField, sources, templates);
        var colSelector = SelectorFor(colField, sources, templates);

        var counts = new Dictionary<string, Dictionary<string, int>>(StringComparer.Ordinal);
        var colTotals = new Dictionary<string, int>(StringComparer.Ordinal);

        foreach (var line in snapshot)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (filter != null && !PassesFilter(line, filter))
            {
                continue;
            }

            var rowKey = rowSelector(line);
            var colKey = colSelector(line);
            // A line with no key on either axis is dropped from the whole table, not counted under
            // a blank key. Source never yields null because unknown sources map to "?".
            if (rowKey == null || colKey == null)
            {
                continue;
            }

            if (!counts.TryGetValue(rowKey, out var rowMap))
            {
                rowMap = new Dictionary<string, int>(StringComparer.Ordinal);
                counts[rowKey] = rowMap;
            }

            rowMap[colKey] = rowMap.GetValueOrDefault(colKey) + 1;
            colTotals[colKey] = colTotals.GetValueOrDefault(colKey) + 1;
        }

        // Columns are ordered by total descending, with ties broken ordinally. For example, totals
        // WARN 9, INFO 5, ERROR 5 give WARN, ERROR, INFO.
        var columnKeys = colTotals
            .OrderByDescending(kv => kv.Value)
            .ThenBy(kv => kv.Key, StringComparer.Ordinal)
            .Select(kv => kv.Key)
            .ToList();

        var rows = counts
            .Select(kv => new PivotRow(kv.Key, kv.Value, kv.Value.Values.Sum()))
            .Where(r => r.RowTotal > 0)
            .OrderByDescending(r => r.RowTotal)
            .ThenBy(r => r.RowKey, StringComparer.Ordinal)
            .ToList();

        return new PivotResult(columnKeys, rows);
    }

    /// <summary>
    /// Bucket keys use the invariant culture, so a line stamped 14:37 UTC gets an hour key ending
    /// "14:00" on every machine.
    /// </summary>
    private static Func<LogLine, string?> SelectorFor(
        PivotField field,
        IReadOnlyDictionary<Guid, string> sourceNames,
        IReadOnlyDictionary<int, string> templatePatterns)
        => field switch
        {
            PivotField.Source => line => sourceNames.TryGetValue(line.Ref.SourceId, out var name) ? name : "?",
            PivotField.Severity => line => line.Severity?.ToString(),
            PivotField.Template => line => TemplateKey(line, templatePatterns),
            PivotField.BucketHour => line => line.TimestampUtc?.UtcDateTime
                .ToString("yyyy-MM-dd HH:00", CultureInfo.InvariantCulture),
            PivotField.BucketDay => line => line.TimestampUtc?.UtcDateTime
                .ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            _ => throw new ArgumentOutOfRangeException(nameof(field), field, null)
        };

    // Raw SQL surface ---------------------------------------------------------

    public async Task<SqlResult> RawSqlAsync(string sql, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(sql);

        // Reject empty / whitespace-only input early — DuckDB would otherwise return a
        // misleading "no error, no rows" reply for an obviously broken query.
        if (string.IsNullOrWhiteSpace(sql))
        {
            throw new ArgumentException("SQL must not be blank.", nameof(sql));
        }

        // Write-path guard. This is a read-only surface backed by an in-memory store; we reject
        // any verb that mutates state. The scan runs on comment-stripped text so a stray
        // "-- DROP…" inside a comment doesn't trip the firewall.
        if (DangerousVerbsRegex().IsMatch(StripComments(sql)))
        {
            throw new InvalidOperationException(
                "Read-only SQL only — DML (UPDATE / DELETE / INSERT) and DDL (CREATE / DROP / ALTER) are rejected. Use SELECT against the 'lines' and 'sources' tables.");
        }

        // Build / refresh the in-memory DuckDB lazily on first call per dataset. If LoadAsync was
        // called after the last query, _duck was disposed there and we rebuild here. This amortises
        // the schema-build cost across repeated queries on the same dataset.
        var conn = await EnsureDuckDbAsync(cancellationToken).ConfigureAwait(false);

        // Timing starts after the DuckDB build, so ElapsedMilliseconds covers only running the
        // query and reading rows up to the cap.
        var sw = Stopwatch.StartNew();
        await using var command = conn.CreateCommand();
        command.CommandText = sql;
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);

        var columns = Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).ToList();

        // The row cap keeps the result bounded; the truncated flag tells the caller it was hit.
        var rows = new List<IReadOnlyList<object?>>();
        var truncated = false;

        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // The check runs after ReadAsync has produced a row. Truncated is therefore set only
            // when a 1001st row exists, and exactly 1000 rows report false.
            if (rows.Count >= SqlRowCap)
            {
                truncated = true;
                break;
            }

            var row = new object?[reader.FieldCount];
            for (var i = 0; i < row.Length; i++)
            {
                // DBNull is mapped to null so callers never see DBNull.Value.
                row[i] = await reader.IsDBNullAsync(i, cancellationToken).ConfigureAwait(false)
                    ? null
                    : reader.GetValue(i);
            }

            rows.Add(row);
        }

        sw.Stop();

        return new SqlResult(columns, rows, sw.ElapsedMilliseconds, truncated);
    }

    // DuckDB lifecycle ---------------------------------------------------------

    private async Task<DuckDBConnection> EnsureDuckDbAsync(CancellationToken cancellationToken)
    {
        // The connection is reused only while it is open. LoadAsync nulls it, which forces a
        // rebuild against the new lines.
        if (_duck != null && _duck.State == System.Data.ConnectionState.Open)
        {
            return _duck;
        }

        var linesSnapshot = _lines;
        var sourcesSnapshot = _sourceNames;

        // Each :memory: connection is its own private database, and disposing it discards all of
        // the data.
        var conn = new DuckDBConnection("DataSource=:memory:");
        await conn.OpenAsync(cancellationToken).ConfigureAwait(false);

        // Schema is hand-written so the exposed columns stay fixed even when LogLine gains new
        // members.
        await using (var schemaCmd = conn.CreateCommand())
        {
            schemaCmd.CommandText = """
                CREATE TABLE lines (
                    source_id    UUID,
                    line_number  BIGINT,
                    timestamp_utc TIMESTAMP,
                    severity     VARCHAR,
                    template_id  INTEGER,
                    text         VARCHAR
                );
                CREATE TABLE sources (
                    source_id    UUID,
                    display_name VARCHAR
                );
                """;
            await schemaCmd.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }

        // Appender rows are flushed when the appender is disposed, so each using block must close
        // before anything queries the table.
        using (var sourceAppender = conn.CreateAppender("sources"))
        {
            foreach (var (id, name) in sourcesSnapshot)
            {
                var row = sourceAppender.CreateRow();
                row.AppendValue(id);
                row.AppendValue(name);
                row.EndRow();
            }
        }

        using (var linesAppender = conn.CreateAppender("lines"))
        {
            foreach (var line in linesSnapshot)
            {
                // Appender values are positional: source_id, line_number, timestamp_utc, severity,
                // template_id, text must match the CREATE TABLE column order.
                var row = linesAppender.CreateRow();
                row.AppendValue(line.Ref.SourceId);
                row.AppendValue(line.Ref.LineNumber);
                if (line.TimestampUtc is { } ts)
                {
                    // UtcDateTime drops the offset because the TIMESTAMP column holds no time
                    // zone.
                    row.AppendValue(ts.UtcDateTime);
                }
                else
                {
                    row.AppendNullValue();
                }

                if (line.Severity is { } sev)
                {
                    // Severity is stored as the enum name, the same string the pivot and ranking
                    // keys use.
                    row.AppendValue(sev.ToString());
                }
                else
                {
                    row.AppendNullValue();
                }

                if (line.TemplateId is { } tid)
                {
                    row.AppendValue(tid);
                }
                else
                {
                    row.AppendNullValue();
                }

                row.AppendValue(line.Text);
                row.EndRow();
            }
        }

        // The query surface only ever needs the two tables above: turn off file, network and
        // extension access for this database and freeze the configuration so later statements
        // cannot turn it back on.
        await using (var configCmd = conn.CreateCommand())
        {
            // enable_external_access must be set before lock_configuration, because once the
            // configuration is locked any further SET fails.
            configCmd.CommandText = """
                SET enable_external_access = false;
                SET lock_configuration = true;
                """;
            await configCmd.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }

        // The connection is cached only after the build fully succeeds. If the build throws or is
        // cancelled, _duck stays null and the next call rebuilds.
        _duck = conn;
        return conn;
    }

    private static string StripComments(string sql)
    {
        // Strip out line + block comments before the dangerous-keyword scan so a stray
        // "-- DROP TABLE x" inside a SELECT body doesn't trip the read-only guard.
        // Quoted text is left in place so comment markers inside literals are not stripped.
        return LiteralOrCommentRegex().Replace(
            sql,
            m => m.Value[0] is '\'' or '"' or '$' or 'E' or 'e' ? m.Value : string.Empty);
    }

    // Lifetime ---------------------------------------------------------

    /// <summary>Releases the cached DuckDB connection. Idempotent.</summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _duck?.Dispose();
        _duck = null;
        _disposed = true;
    }

    /// <summary>
    /// The result is at most 60 chars, ellipsis included. An 80-char pattern becomes its first 59
    /// chars plus "…", and patterns sharing those 59 chars count as one key.
    /// </summary>
    private static string TruncatePattern(string pattern) =>
        pattern.Length <= TemplatePatternKeyLength ? pattern : pattern[..(TemplatePatternKeyLength - 1)] + "…";

    private const int TemplatePatternKeyLength = 60;
}
