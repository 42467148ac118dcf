using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Garneno.Core.Compression;
using Garneno.Core.Models;
using Garneno.Core.Parsing.Evtx;

namespace Garneno.Core.Parsing;

/// <summary>
/// Converts Windows Event Log (<c>.evtx</c>) files into Garneno <see cref="LogLine"/>
/// instances, one per event.
/// </summary>
/// <remarks>
/// <para>
/// On non-Windows hosts parsing goes through <see cref="EvtxManagedParser"/>, which
/// reads the evtx binary directly. On Windows the file is read with
/// <c>System.Diagnostics.Eventing.Reader</c>.
/// </para>
/// <para>
/// Compression: transparent via <see cref="DecompressionHelper"/>; compressed
/// event logs are handed to <see cref="EvtxManagedParser"/>.
/// </para>
/// </remarks>
public sealed class EvtxParser : IWarningEmittingParser
{
    /// <summary>
    /// Public message used when evtx parsing is not available on the current platform.
    /// </summary>
    public const string NotSupportedMessage =
        "Windows Event Log (evtx) parsing requires System.Diagnostics.Eventing.Reader, which is available only on Windows. Open the file on a Windows machine or export it to plaintext (wevtutil qe / Get-WinEvent | Export-Csv) first. Cross-platform evtx support is on the Phase 2 roadmap.";

    public string FormatToken => "evtx";

    /// <inheritdoc />
    public IAsyncEnumerable<LogLine> ParseAsync(
        string path,
        Guid sourceId,
        CancellationToken cancellationToken = default) =>
        ParseCore(path, sourceId, warnings: null, cancellationToken);

    /// <inheritdoc />
    public IAsyncEnumerable<LogLine> ParseAsync(
        string path,
        Guid sourceId,
        ParseWarningCollector warnings,
        CancellationToken cancellationToken = default)
    {
        // Only this overload demands a collector; the other passes null, and every warnings?.Add
        // call then does nothing.
        ArgumentNullException.ThrowIfNull(warnings);
        return ParseCore(path, sourceId, warnings, cancellationToken);
    }

    private static IAsyncEnumerable<LogLine> ParseCore(
        string path,
        Guid sourceId,
        ParseWarningCollector? warnings,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);

        // This check and the path check run when ParseAsync is called, not on first enumeration,
        // because ParseCore is not an iterator.
        if (!File.Exists(path))
        {
            throw new FileNotFoundException("Event-log file not found.", path);
        }

        // Off Windows there is no Eventing.Reader, so the managed parser reads the
        // evtx record format directly.
        // (ArgumentException/FileNotFoundException stay eager in the sync core.)
        if (!OperatingSystem.IsWindows())
        {
            return EvtxManagedParser.ParseAsync(path, sourceId, warnings, cancellationToken);
        }

        // On Windows the file is read through EventLogReader.
        return ParseAsyncWindows(path, sourceId, warnings, cancellationToken);
    }

    [SupportedOSPlatform("windows")]
    private static async IAsyncEnumerable<LogLine> ParseAsyncWindows(
        string path,
        Guid sourceId,
        ParseWarningCollector? warnings,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // The compression check comes before EventLogReader because that reader takes a file path
        // and cannot read through a wrapper; compressed input goes to the managed parser instead.
        if (await IsCompressedAsync(path, cancellationToken).ConfigureAwait(false))
        {
            warnings?.Add(
                "evtx: read through the compression wrapper with Garneno's portable event-log reader — provider message strings are not rendered for compressed event logs. Decompress the file first if you need them.");

            // Compressed archives route through the managed parser, which reads
            // the event-log bytes from the unwrapped stream.
            await foreach (LogLine archiveLine in EvtxManagedParser.ParseAsync(path, sourceId, warnings, cancellationToken)
                               .ConfigureAwait(false))
            {
                yield return archiveLine;
            }

            yield break;
        }

        EventLogReader? reader = TryOpenReader(path);
        if (reader is null)
        {
            // The parser surface is an async enumerable, so warnings flow through
            // the ParseWarningCollector rather than being thrown.
            warnings?.Add("evtx: the file could not be opened as an event log (corrupt, truncated, in use, or not an evtx) — no events were read.");
            yield break;
        }

        using (reader)
        {
            long lineNumber = 0;
            while (true)
            {
                cancellationToken.ThrowIfCancellationRequested();

                EventRecord? record = TryReadEvent(reader);
                if (record is null)
                {
                    // A read error mid-file ends the stream like a normal end of log, with no
                    // warning, so the events yielded so far are kept and the rest of the file is
                    // skipped.
                    break; // end of log, or a read error
                }

                using EventRecord disposableRecord = record;
                // Line numbers are 1-based and count only the records actually read, so the third
                // event read gets LineRef(sourceId, 3).
                lineNumber++;
                yield return MapRecord(disposableRecord, sourceId, lineNumber);

                // Yielding here keeps the loop, whose reads are all synchronous, from running the
                // whole log without handing control back to the caller.
                await Task.Yield();
            }
        }
    }

    /// <summary>
    /// Returns true when <paramref name="path"/> is wrapped by a
    /// <see cref="CompressionFormat"/> recognised by <see cref="DecompressionHelper"/>.
    /// Falls back to a stream-head probe so a <c>.evtx</c> file that is actually a
    /// gzip blob still routes correctly.
    /// </summary>
    private static async Task<bool> IsCompressedAsync(string path, CancellationToken cancellationToken)
    {
        if (DecompressionHelper.IsCompressed(path))
        {
            return true;
        }

        byte[] head = new byte[2];
        try
        {
            // FileShare.ReadWrite | FileShare.Delete lets the probe open a log that another
            // process still holds open for writing or deleting.
            await using FileStream probe = new(
                path,
                FileMode.Open,
                FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete,
                bufferSize: 1,
                options: FileOptions.Asynchronous);
            int read = await probe.ReadAsync(head.AsMemory(), cancellationToken).ConfigureAwait(false);
            // Only a full two-byte read counts, so a file shorter than two bytes is treated as
            // uncompressed and goes on to EventLogReader.
            return read == 2 && head[0] == 0x1F && head[1] == 0x8B; // GZIP magic
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A probe that cannot open or read the file reports "not compressed" rather than
            // failing, so the file still reaches TryOpenReader, which turns an unopenable log into
            // a warning.
            return false;
        }
    }

    /// <summary>
    /// Opens an <see cref="EventLogReader"/> for a file-based event log, returning
    /// <c>null</c> when the reader cannot be created.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static EventLogReader? TryOpenReader(string path)
    {
        try
        {
            EventLogQuery query = new(path, PathType.FilePath);
            return new EventLogReader(query);
        }
        catch (EventLogException)
        {
            // Only EventLogException is caught here; any other exception from opening the query
            // propagates to the caller.
            return null;
        }
    }

    /// <summary>
    /// Reads the next event from an open <see cref="EventLogReader"/>, returning
    /// <c>null</c> at the end of the log or when the read fails.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static EventRecord? TryReadEvent(EventLogReader reader)
    {
        try
        {
            return reader.ReadEvent();
        }
        catch (EventLogException)
        {
            return null;
        }
    }

    [SupportedOSPlatform("windows")]
    private static LogLine MapRecord(EventRecord record, Guid sourceId, long lineNumber)
    {
        string eventId = record.Id.ToString(CultureInfo.InvariantCulture);
        // Timestamps are turned into UTC round-trip ("o") text, e.g. 2024-03-01T12:00:00.0000000Z;
        // an event with no TimeCreated gets an empty string here and a null timestamp below.
        string timestampRaw = record.TimeCreated?.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture) ?? string.Empty;

        // Parse the event XML into its named-data map and hand it to the enricher.
        IReadOnlyDictionary<string, string>? namedData =
            EvtxEventEnricher.ParseNamedData(SafeGetXml(record));

        // Any string the enricher returns, even an empty one, wins; only null falls back to the
        // provider's formatted description.
        string payload =
            EvtxEventEnricher.Enrich(record.ProviderName, record.Id, namedData)
            ?? SafeFormatDescription(record);

        string rawLine = string.Create(
            CultureInfo.InvariantCulture,
            $"{timestampRaw} EventID={eventId} Provider={record.ProviderName} Level={SafeLevelDisplayName(record)} {payload}");

        // The DateTimeOffset is built from the UTC value with a zero offset so that it agrees with
        // timestampRaw.
        DateTimeOffset? timestamp = record.TimeCreated.HasValue
            ? new DateTimeOffset(record.TimeCreated.Value.ToUniversalTime(), TimeSpan.Zero)
            : null;

        return new LogLine(
            new LineRef(sourceId, lineNumber),
            rawLine,
            timestamp,
            timestampRaw,
            MapLevel(record.Level));
    }

    /// <summary>
    /// Resolves <see cref="EventRecord.LevelDisplayName"/>, falling back to the
    /// well-known Windows level names when the provider metadata is unavailable.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static string SafeLevelDisplayName(EventRecord record)
    {
        try
        {
            // LevelDisplayName needs provider metadata; when looking it up throws, the name comes
            // from the numeric level instead.
            return record.LevelDisplayName ?? string.Empty;
        }
        catch (EventLogException)
        {
            return EvtxRecordMapper.LevelDisplayName(record.Level);
        }
    }

    [SupportedOSPlatform("windows")]
    private static string SafeFormatDescription(EventRecord record)
    {
        try
        {
            return record.FormatDescription() ?? string.Empty;
        }
        catch (EventLogException)
        {
            // A description that cannot be rendered leaves the payload empty, so the line still
            // carries timestamp, EventID, provider and level.
            return string.Empty;
        }
    }

    [SupportedOSPlatform("windows")]
    private static string? SafeGetXml(EventRecord record)
    {
        try
        {
            return record.ToXml();
        }
        catch (EventLogException)
        {
            // Null XML is passed on to ParseNamedData, so an event whose XML cannot be read is
            // still mapped.
            return null;
        }
    }

    /// <summary>
    /// Maps a Windows level (1 Critical, 2 Error, 3 Warning, 4 Information,
    /// 5 Verbose) to a canonical <see cref="Severity"/>. Returns <c>null</c> when
    /// <paramref name="level"/> is missing or has any other value, including 0.
    /// </summary>
    public static Severity? MapLevel(byte? level) =>
        level switch
        {
            1 => Severity.Critical,
            2 => Severity.Error,
            3 => Severity.Warn,
            4 => Severity.Info,
            5 => Severity.Debug,
            _ => null,
        };
}
