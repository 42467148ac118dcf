/*
 * Reads the records of an EVTX file from a possibly compressed stream and maps each one to an
 * event record and then to a log line. ReadRecordsAsync checks the file header, then reads 64 KiB
 * chunks one at a time. In each chunk it walks the records from the end of the chunk header, hands
 * each record's BinXml to a decoder made for that chunk, and maps the decoded tree through
 * EvtxRecordMapper.Map. Failed records are only counted, and one summary warning is added once the
 * stream ends. ParseAsync numbers the records from 1 in the order they are read and turns each
 * into a LogLine.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Runtime.CompilerServices;
using Garneno.Core.Compression;
using Garneno.Core.Models;
using NodaTime;

namespace Garneno.Core.Parsing.Evtx;

/// <summary>
/// Reads an EVTX file without the Windows event-log API (off Windows, and for compressed logs):
/// the 4 KiB file header, then 64 KiB chunks, each holding event records whose BinXml the
/// <see cref="BinXmlDecoder"/> expands. A record that cannot be decoded is skipped and counted in
/// one warning; a damaged chunk ends the read with a warning.
/// </summary>
internal static class EvtxManagedParser
{
    private const int FileHeaderSize = 4096;
    private const int ChunkSize = 65536;
    private const int ChunkHeaderSize = 512;
    private const uint RecordMagic = 0x00002A2A;
    private const int RecordHeaderSize = 24;

    internal static async IAsyncEnumerable<LogLine> ParseAsync(string path, Guid sourceId, ParseWarningCollector? warnings,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // Line numbers count only the records that decoded, so a skipped record leaves no gap in
        // the numbering.
        long lineNumber = 0;
        await foreach (var record in ReadRecordsAsync(path, warnings, cancellationToken).ConfigureAwait(false))
        {
            lineNumber++;
            yield return EvtxRecordMapper.ToLogLine(record, sourceId, lineNumber);
        }
    }

    internal static async IAsyncEnumerable<EvtxEventRecord> ReadRecordsAsync(string path, ParseWarningCollector? warnings,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        var fileName = Path.GetFileName(path);
        // The file is opened through the decompression helper, so every offset below is an offset
        // into the decompressed bytes.
        await using var stream = DecompressionHelper.OpenDecompressedStream(path);
        var header = new byte[FileHeaderSize];
        var read = await stream.ReadAtLeastAsync(header, FileHeaderSize, throwOnEndOfStream: false, cancellationToken).ConfigureAwait(false);
        // A stream shorter than the eight signature bytes fails here too, so an empty file throws
        // instead of yielding nothing.
        if (read < 8 || !header.AsSpan(0, 8).SequenceEqual("ElfFile\0"u8))
        {
            throw new EvtxFormatException($"'{fileName}' is not a Windows event log (no ElfFile header).");
        }

        var chunk = new byte[ChunkSize];
        var undecodable = 0;
        string? firstError = null;
        while (true)
        {
            // The same chunk buffer is filled again on each pass; a read that returns fewer bytes
            // than a full chunk is only possible at the end of the stream.
            read = await stream.ReadAtLeastAsync(chunk, ChunkSize, throwOnEndOfStream: false, cancellationToken).ConfigureAwait(false);
            if (read == 0) break;
            // A read too short to hold a chunk header, or without the chunk signature, ends the
            // whole read; no later chunk is tried.
            if (read < ChunkHeaderSize || !chunk.AsSpan(0, 8).SequenceEqual("ElfChnk\0"u8))
            {
                // Trailing zero padding after the last chunk is normal; anything else is damage.
                if (chunk.AsSpan(0, read).IndexOfAnyExcept((byte)0) >= 0)
                    warnings?.Add($"'{fileName}' has a damaged or truncated chunk; the events before it were loaded.");
                break;
            }

            // The decoder gets its own copy of the chunk, so the next read into the shared buffer
            // cannot change the bytes it holds.
            var decoder = new BinXmlDecoder((byte[])chunk.Clone());
            // The used size from chunk header offset 48 is capped at the bytes actually read, so
            // no record can run past the loaded data of a short final chunk.
            var freeSpace = (int)Math.Min(BinaryPrimitives.ReadUInt32LittleEndian(chunk.AsSpan(48)), (uint)read);
            var pos = ChunkHeaderSize;
            // A record needs its 24-byte header plus a trailing 4-byte size to fit, and must start
            // with the record signature; the first miss ends this chunk.
            while (pos + RecordHeaderSize + 4 <= freeSpace && BinaryPrimitives.ReadUInt32LittleEndian(chunk.AsSpan(pos)) == RecordMagic)
            {
                var size = (int)BinaryPrimitives.ReadUInt32LittleEndian(chunk.AsSpan(pos + 4));
                // A size too small for header and trailer, or one reaching past the used size,
                // stops the walk here; skipping ahead would only land on a bogus offset.
                if (size < RecordHeaderSize + 4 || pos + size > freeSpace) break;
                var recordId = BinaryPrimitives.ReadInt64LittleEndian(chunk.AsSpan(pos + 8));
                var written = BinXmlDecoder.FromFileTime(BinaryPrimitives.ReadInt64LittleEndian(chunk.AsSpan(pos + 16)));
                EvtxEventRecord? record = null;
                try
                {
                    // The BinXml lies between the header and the trailing size copy; for a
                    // 200-byte record at pos 512 that is 172 bytes from offset 536.
                    record = EvtxRecordMapper.Map(recordId, written, decoder.DecodeRecord(pos + RecordHeaderSize, size - RecordHeaderSize - 4));
                }
                catch (EvtxFormatException ex)
                {
                    undecodable++;
                    // Only the first failure message is kept, for the summary warning.
                    firstError ??= ex.Message;
                }
                if (record is not null) yield return record;
                // Advancing by the declared size keeps the walk going after a record that failed
                // to decode.
                pos += size;
            }
        }

        if (undecodable > 0)
        {
            warnings?.Add(string.Create(CultureInfo.InvariantCulture,
                $"'{fileName}': {undecodable:N0} event record(s) could not be decoded and were skipped (first: {firstError})."));
        }
    }
}

/// <summary>Turns a decoded event into an <see cref="EvtxEventRecord"/> and a line, as the Windows reader path shapes it.</summary>
internal static class EvtxRecordMapper
{
    /// <summary>
    /// Named EventData items keep their Name attribute, and unnamed ones get a key from their
    /// position, for example Data0 and Data1. Without EventData, the children of UserData's first
    /// element become the data pairs.
    /// </summary>
    internal static EvtxEventRecord Map(long recordId, Instant? written, BinXmlElement root)
    {
        var system = root.Child("System");
        var data = new List<KeyValuePair<string, string>>();
        if (root.Child("EventData") is { } eventData)
        {
            var index = 0;
            foreach (var item in eventData.Children)
            {
                data.Add(new(item.Attribute("Name") ?? string.Create(CultureInfo.InvariantCulture, $"Data{index}"), item.Text));
                index++;
            }
        }
        else if (root.Child("UserData") is { Children: [var userData, ..] })
        {
            data.AddRange(userData.Children.Select(c => new KeyValuePair<string, string>(c.Name, c.Text)));
        }

        // TimeCreated falls back to the time the record was written, and each System field is null
        // when its element is absent or its text does not parse.
        return new EvtxEventRecord(
            recordId,
            written,
            system?.Child("Provider")?.Attribute("Name"),
            int.TryParse(system?.Child("EventID")?.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var id) ? id : null,
            byte.TryParse(system?.Child("Level")?.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var level) ? level : null,
            system?.Child("TimeCreated")?.AttributeTime("SystemTime") ?? written,
            system?.Child("Channel")?.Text,
            system?.Child("Computer")?.Text,
            system?.Child("Correlation")?.Attribute("ActivityID"),
            system?.Child("Security")?.Attribute("UserID"),
            data);
    }

    internal static LogLine ToLogLine(EvtxEventRecord record, Guid sourceId, long lineNumber)
    {
        var time = record.TimeCreated?.ToDateTimeOffset();
        var timestampRaw = time?.UtcDateTime.ToString("o", CultureInfo.InvariantCulture) ?? string.Empty;
        var named = new Dictionary<string, string>(StringComparer.Ordinal);
        // When a key repeats, only its first value reaches the enricher, while the key=value
        // fallback still lists every pair.
        foreach (var (key, value) in record.EventData) named.TryAdd(key, value);
        var payload = EvtxEventEnricher.Enrich(record.Provider, record.EventId ?? 0, named)
            ?? string.Join(' ', record.EventData.Select(kv => $"{kv.Key}={kv.Value}"));
        var text = string.Create(CultureInfo.InvariantCulture,
            $"{timestampRaw} EventID={record.EventId} Provider={record.Provider} Level={LevelDisplayName(record.Level)} {payload}");
        // The raw timestamp is the round-trip UTC form of TimeCreated, or empty when there is
        // none.
        return new LogLine(new LineRef(sourceId, lineNumber), text, time, timestampRaw, EvtxParser.MapLevel(record.Level));
    }

    /// <summary>The standard Windows level names; empty for level 0 and unknown levels.</summary>
    internal static string LevelDisplayName(byte? level) => level switch
    {
        1 => "Critical",
        2 => "Error",
        3 => "Warning",
        4 => "Information",
        5 => "Verbose",
        _ => string.Empty,
    };
}
