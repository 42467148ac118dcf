using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Runtime.CompilerServices;
using Garneno.Core.Analysis;
using Garneno.Core.Compression;
using Garneno.Core.EncodingDetection;
using Garneno.Core.Models;

namespace Garneno.Core.Parsing;

/// <summary>
/// A log parser driven by a <see cref="CustomParserSpec"/> rather than a hard-coded format.
/// </summary>
public sealed class DynamicParser : ILogParser
{
    private readonly CustomParserSpec _spec;
    private readonly System.Text.RegularExpressions.Regex _lineRegex;
    private readonly string? _timestampField;
    private readonly string? _severityField;

    /// <summary>Initialises the parser from a <see cref="CustomParserSpec"/>.</summary>
    public DynamicParser(CustomParserSpec spec)
    {
        ArgumentNullException.ThrowIfNull(spec);
        // Name feeds FormatToken, so it is checked here rather than on first use.
        if (spec.Name is null)
        {
            throw new ArgumentException("Spec.Name must not be null.", nameof(spec));
        }

        if (spec.LineFormat is null)
        {
            throw new ArgumentException("Spec.LineFormat must not be null.", nameof(spec));
        }

        _spec = spec;

        try
        {
            // ExplicitCapture means only named groups capture, so the datetime and severity fields
            // must be named groups whose names match the spec's field names.
            _lineRegex = new System.Text.RegularExpressions.Regex(
                spec.LineFormat.Regex,
                System.Text.RegularExpressions.RegexOptions.ExplicitCapture |
                System.Text.RegularExpressions.RegexOptions.Compiled |
                System.Text.RegularExpressions.RegexOptions.CultureInvariant,
                RegexTimeout);
        }
        catch (ArgumentException ex)
        {
            // The inner exception is kept so the regex engine's message and position stay
            // available.
            throw new ArgumentException($"DynamicParser: invalid line regex '{spec.LineFormat.Regex}': {ex.Message}", nameof(spec), ex);
        }

        // Cache the role of each field once, rather than re-scanning per line.
        foreach (var field in spec.LineFormat.Fields)
        {
            // When several fields share a role, the last one in the list wins.
            if (string.Equals(field.Type, "datetime", StringComparison.OrdinalIgnoreCase))
            {
                _timestampField = field.Name;
            }
            else if (string.Equals(field.Type, "severity", StringComparison.OrdinalIgnoreCase))
            {
                _severityField = field.Name;
            }
        }
    }

    /// <inheritdoc />
    public string FormatToken => $"custom/{_spec.Name}";

    /// <inheritdoc />
    /// <summary>
    /// Streams the file line by line, matching each line against the spec's line regex.
    /// Lines that don't match are returned with <see cref="LogLine.Timestamp"/> = null.
    /// </summary>
    /// <exception cref="ArgumentException"><paramref name="path"/> is null, empty or whitespace.</exception>
    public IAsyncEnumerable<LogLine> ParseAsync(string path, Guid sourceId, CancellationToken cancellationToken = default)
    {
        // Validation runs here, eagerly, because the iterator body below does not run until
        // enumeration begins.
        ArgumentException.ThrowIfNullOrWhiteSpace(path);

        return ParseAsyncCore(path, sourceId, cancellationToken);
    }

    /// <inheritdoc />
    public LogLine ParseOne(Guid sourceId, long lineNumber, string raw)
    {
        ArgumentNullException.ThrowIfNull(raw);

        System.Text.RegularExpressions.Match match;
        try
        {
            match = _lineRegex.Match(raw);
        }
        catch (System.Text.RegularExpressions.RegexMatchTimeoutException)
        {
            // Catastrophic backtracking hit the match timeout — emit a raw line so the
            // overall parse keeps making forward progress (and so we don't take the worker down).
            return new LogLine(new LineRef(sourceId, lineNumber), raw, TimestampUtc: null, TimestampRaw: null, Severity: null, TemplateId: null);
        }

        // A non-matching line keeps its raw text and line number but carries no timestamp or
        // severity.
        if (!match.Success)
        {
            return new LogLine(new LineRef(sourceId, lineNumber), raw, TimestampUtc: null, TimestampRaw: null, Severity: null, TemplateId: null);
        }

        DateTimeOffset? timestamp = null;
        string? originalTimestamp = null;
        if (_timestampField is not null)
        {
            // Returns Group.Empty when the pattern lacks a group of this name, so g.Success is
            // false and the timestamp stays null rather than throwing.
            var g = match.Groups[_timestampField];
            // A timestamp without an offset is read as UTC and every result is normalised to UTC.
            // OriginalTimestamp is set only on a successful parse, so the two are always both null
            // or both set.
            if (g.Success && DateTimeOffset.TryParse(g.Value, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out var ts))
            {
                timestamp = ts;
                originalTimestamp = g.Value;
            }
        }

        Severity? severity = null;
        if (_severityField is not null)
        {
            var g = match.Groups[_severityField];
            if (g.Success)
            {
                severity = ParseSeverity(g.Value);
            }
        }

        return new LogLine(new LineRef(sourceId, lineNumber), raw, timestamp, originalTimestamp, severity, TemplateId: null);
    }

    private async IAsyncEnumerable<LogLine> ParseAsyncCore(
        string path,
        Guid sourceId,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // Detection reads the file at the path, not the decompressed stream.
        var encoding = EncodingDetector.DetectEncoding(path);

        await using var stream = DecompressionHelper.OpenDecompressedStream(path);

        // The detected encoding is only the fallback: a byte order mark in the decompressed stream
        // overrides it.
        using var reader = new StreamReader(stream, encoding, detectEncodingFromByteOrderMarks: true);
        long lineNumber = 0;

        while (true)
        {
            // Checked before each read so cancellation also stops a consumer that keeps pulling
            // lines without awaiting.
            cancellationToken.ThrowIfCancellationRequested();

            var raw = await reader.ReadLineAsync(cancellationToken).ConfigureAwait(false);
            if (raw is null)
            {
                break;
            }

            // Line numbers are 1-based and count every line, including ones that don't match.
            lineNumber++;
            yield return ParseOne(sourceId, lineNumber, raw);
        }
    }

    /// <summary>
    /// Matching is case-insensitive, so "warn", "Warn" and "WARN" all give Severity.Warn; unknown
    /// words give null rather than a default level.
    /// </summary>
    private static Severity? ParseSeverity(string value) => value.ToUpperInvariant() switch
    {
        "TRACE" => Severity.Trace,
        "DEBUG" or "DBG" => Severity.Debug,
        "INF" or "INFO" or "INFORMATION" => Severity.Info,
        "WRN" or "WARN" or "WARNING" => Severity.Warn,
        "ERROR" or "ERR" or "FAIL" or "FAILED" => Severity.Error,
        "FATAL" or "CRIT" or "CRITICAL" => Severity.Critical,
        _ => null,
    };

    // Per-line match timeout: a custom regex that triggers catastrophic backtracking
    // fails fast instead of stalling the whole parse. 250ms is well above any legitimate
    // single-line parse but quick enough that a malformed pattern doesn't freeze the UI.
    private static readonly TimeSpan RegexTimeout = TimeSpan.FromMilliseconds(250);
}
