using System.Globalization;
using Garneno.Core.Compression;
using Garneno.Core.Models;

namespace Garneno.Core.Parsing;

/// <summary>
/// Reader for Process Monitor's native capture format, <c>.pml</c> — the format the
/// tool writes when it saves a capture. Implements <see cref="ILogParser"/> and
/// <see cref="IWarningEmittingParser"/>: one <see cref="LogLine"/> per Procmon event, in
/// capture order, with <c>Text</c> composed through <see cref="ProcmonCsvParser.ComposeText"/>.
/// Compressed captures are refused with a <see cref="ProcmonPmlFormatException"/>.
/// </summary>
/// <remarks>
/// <para>
/// <b>Timestamps.</b> An observed timestamp is carried as <c>TimestampUtc</c> and rendered as
/// ISO text with designator <c>Z</c>; a stamp that is not a calendar date keeps the raw
/// FILETIME value in the text and leaves <c>TimestampUtc</c> <c>null</c>.
/// </para>
/// </remarks>
public sealed class ProcmonPmlParser : IWarningEmittingParser
{
    /// <summary>
    /// Detail text longer than this many characters is cut, as Process Monitor does.
    /// </summary>
    internal const int MaxDetailChars = 4095;

    /// <inheritdoc />
    public string FormatToken => "procmon-pml";

    /// <summary>Parses a Process Monitor <c>.pml</c> capture, discarding warnings.</summary>
    public IAsyncEnumerable<LogLine> ParseAsync(
        string path,
        Guid sourceId,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        return ParseAsyncCore(path, sourceId, warnings: null, cancellationToken);
    }

    /// <summary>Parses a Process Monitor <c>.pml</c> capture, collecting warnings into
    /// <paramref name="warnings"/>.</summary>
    public IAsyncEnumerable<LogLine> ParseAsync(
        string path, Guid sourceId, ParseWarningCollector warnings,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentNullException.ThrowIfNull(warnings);
        return ParseAsyncCore(path, sourceId, warnings, cancellationToken);
    }

    /// <summary>Pure sniffing test for a PML header — also usable synchronously by tools.</summary>
    internal static bool IsPmlHead(ReadOnlySpan<byte> head) => ProcmonPmlReader.IsPmlHead(head);

    /// <summary>
    /// Composes one line for an event. The detail is cut at <see cref="MaxDetailChars"/>
    /// characters with a note saying so, and a decode error is prefixed as a
    /// <c>&lt;decode error: …&gt;</c> marker. The thread id and, for events with a result,
    /// the duration follow the composed text. The event time is formatted as UTC with 7
    /// fractional digits and designator <c>Z</c>; an event whose stamp is not a calendar date
    /// shows its raw FILETIME instead and its <c>TimestampUtc</c> stays <c>null</c>.
    /// </summary>
    internal static LogLine ToLogLine(ProcmonPmlEvent ev, Guid sourceId)
    {
        string detail = ev.Detail;
        if (detail.Length > MaxDetailChars)
        {
            // Keeps exactly MaxDetailChars characters and appends the note, so a cut detail ends
            // up longer than the limit; the note is added only when the text exceeds it.
            detail = $"{detail.AsSpan(0, MaxDetailChars)}… [Detail cut at 4,095 characters, as Process Monitor does]";
        }
        // The decode-error marker is prefixed after the cut, so it always survives even when the
        // detail itself was truncated.
        if (ev.Error != null)
        {
            // An empty detail gets the bare marker without a trailing space, so the row never ends
            // in a stray blank.
            detail = detail.Length > 0
                ? "<decode error: " + ev.Error + "> " + detail
                : "<decode error: " + ev.Error + ">";
        }
        // When the event header could not be read, none of its fields can be relied on, so the row
        // carries only the detail and marker, with no timestamp and no severity.
        if (ev.HeaderUnreadable)
        {
            return new LogLine(new LineRef(sourceId, ev.Ordinal), detail, null, null);
        }
        // A missing PID renders as an empty column rather than zero, so an unresolved process is
        // not mistaken for PID 0.
        string pid = ev.Pid is { } p ? p.ToString(CultureInfo.InvariantCulture) : string.Empty;
        var text = new System.Text.StringBuilder(
            ProcmonCsvParser.ComposeText(ev.ProcessName, pid, ev.Operation, ev.Path, ev.Result, detail));
        text.Append(" | TID: ").Append(ev.Tid.ToString(CultureInfo.InvariantCulture));
        // Duration is shown only when there is a result; an event without a result has no
        // completion to measure.
        if (ev.Result.Length > 0)
        {
            text.Append(", Duration: ").Append(ProcmonPmlEventDecoder.DurationText(ev.Duration));
        }
        // Seven fractional digits match the 100-nanosecond FILETIME tick, so no precision is lost;
        // for example 2024 stamps render like 2024-01-02T03:04:05.1234567Z.
        string timestampText = ev.TimestampUtc is { } observed
            ? observed.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'", CultureInfo.InvariantCulture)
            : string.Create(CultureInfo.InvariantCulture, $"FILETIME 0x{ev.FileTime:X} (not a calendar date)");
        return new LogLine(
            new LineRef(sourceId, ev.Ordinal), text.ToString(), ev.TimestampUtc, timestampText,
            ProcmonCsvParser.MapResultSeverity(ev.Result));
    }

    private static async IAsyncEnumerable<LogLine> ParseAsyncCore(
        string path, Guid sourceId, ParseWarningCollector? warnings,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // Refusal happens before opening the reader, so a compressed file fails with a clear
        // message instead of a misleading table or header error.
        await RefuseCompressedAsync(path, cancellationToken).ConfigureAwait(false);
        await using var reader = await ProcmonPmlReader.OpenAsync(
            path, ProcmonPmlReaderOptions.Product, cancellationToken).ConfigureAwait(false);
        // Table warnings are known once the reader is open, so they are reported before any event
        // is read.
        if (warnings != null)
        {
            foreach (string tableWarning in reader.TableWarnings)
            {
                warnings.Add(tableWarning);
            }
        }

        await foreach (ProcmonPmlEvent ev in reader.ReadEventsAsync(cancellationToken).ConfigureAwait(false))
        {
            yield return ToLogLine(ev, sourceId);
        }

        // Summary warnings depend on counters that are complete only after every event has been
        // read, so they run after the loop; a consumer that stops early never gets them.
        if (warnings != null)
        {
            AddSummaryWarnings(reader, Path.GetFileName(path), warnings);
        }
    }

    /// <summary>
    /// Refuses a compressed capture: either one the compression helper recognizes, or one
    /// whose first two bytes are the gzip magic number.
    /// </summary>
    private static async Task RefuseCompressedAsync(string path, CancellationToken cancellationToken)
    {
        bool compressed = DecompressionHelper.IsCompressed(path);
        // The magic-byte check catches gzip data the helper did not flag, for example under a .pml
        // name.
        if (!compressed)
        {
            var magic = new byte[2];
            // ReadWrite and Delete sharing let the check run while Process Monitor still holds the
            // capture open; the one-byte buffer suits a two-byte read.
            await using var head = new FileStream(
                path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete,
                bufferSize: 1, FileOptions.Asynchronous);
            int read = await head.ReadAsync(magic.AsMemory(), cancellationToken).ConfigureAwait(false);
            // A file shorter than two bytes is never taken as compressed here and is left for the
            // reader to reject.
            compressed = read == 2 && magic[0] == 0x1f && magic[1] == 0x8b;
        }

        if (compressed)
        {
            string fileName = Path.GetFileName(path);
            throw new ProcmonPmlFormatException(string.Create(CultureInfo.InvariantCulture,
                $"'{fileName}' is a compressed Process Monitor log. Garneno reads a PML by seeking to its process and string tables, which a compression wrapper does not allow; decompress it to a plain .pml file first and load that."));
        }
    }

    /// <summary>
    /// End-of-file warnings, gated so a clean capture emits nothing beyond what the process
    /// table itself surfaced.
    /// </summary>
    private static void AddSummaryWarnings(ProcmonPmlReader reader, string fileName, ParseWarningCollector warnings)
    {
        long eventsRead = reader.EventsRead;
        long damaged = reader.DetailErrors + reader.UnreadableEvents;
        // Fires only when damaged events are a strict majority; for example 5 of 10 does not warn
        // and 6 of 10 does. An empty capture gives 0 > 0 and stays silent.
        if (damaged * 2 > eventsRead)
        {
            warnings.Add(string.Create(CultureInfo.InvariantCulture,
                $"Most events in '{fileName}' ({damaged:N0} of {eventsRead:N0}) could not be decoded. That usually means the file is damaged throughout, for example its header's bitness field (it says {reader.PointerSize * 8}-bit), so rows without a '<decode error: …>' marker may be wrong too. If Process Monitor can open the capture, export it to CSV there and load the CSV instead."));
        }

        string? stopped = reader.StoppedReason;
        if (stopped != null)
        {
            warnings.Add(stopped);
        }

        if (reader.UndecodedEvents > 0)
        {
            // Operations are listed by count, most frequent first, with ties broken by ordinal
            // name so the text is stable; at most six are named.
            string decodedBy = string.Join(", ", reader.UndecodedOperations
                .OrderByDescending(kv => kv.Value).ThenBy(kv => kv.Key, StringComparer.Ordinal)
                .Take(6)
                .Select(kv => string.Create(CultureInfo.InvariantCulture, $"{kv.Key} ({kv.Value:N0})")));
            warnings.Add(string.Create(CultureInfo.InvariantCulture,
                $"{reader.UndecodedEvents:N0} of {eventsRead:N0} events are operations whose detail parameters Garneno does not decode ({decodedBy}); their Detail is left out rather than guessed. Their time, process, operation, path and result are loaded."));
        }

        if (reader.DetailErrors > 0)
        {
            warnings.Add(string.Create(CultureInfo.InvariantCulture,
                $"{reader.DetailErrors:N0} of {eventsRead:N0} events have a damaged detail record; they are marked '<decode error: …>' where the detail would be. First seen: {reader.FirstDetailError}"));
        }

        if (reader.UnreadableEvents > 0)
        {
            warnings.Add(string.Create(CultureInfo.InvariantCulture,
                $"{reader.UnreadableEvents:N0} of {eventsRead:N0} events could not be read at all and are shown as '<decode error: …>' rows. First seen: {reader.FirstUnreadable}"));
        }

        if (reader.BadTimestampEvents > 0)
        {
            warnings.Add(string.Create(CultureInfo.InvariantCulture,
                $"{reader.BadTimestampEvents:N0} of {eventsRead:N0} events have a timestamp that is not a calendar date — timeline placement for those events is omitted. First seen: {reader.FirstBadTimestamp}"));
        }

        // Without a loaded process table every event would be unresolved, so this warning is given
        // only when the table was actually read.
        if (reader.UnresolvedProcessEvents > 0 && reader.ProcessTableLoaded)
        {
            warnings.Add(string.Create(CultureInfo.InvariantCulture,
                $"{reader.UnresolvedProcessEvents:N0} of {eventsRead:N0} events name a process the capture's process table does not list; their Process Name and PID are blank."));
        }
    }
}
