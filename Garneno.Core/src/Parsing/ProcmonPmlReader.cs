/*
 * Reads a Process Monitor PML capture from disk and turns each indexed event into a
 * ProcmonPmlEvent, counting damage instead of failing wherever it can. OpenAsync first validates
 * the fixed header and works out how many index entries to trust. It then loads the string table,
 * then the process table (whose names are looked up in the string table), and then the host/port
 * table. Next it checks the declared bitness against the processes, and only then builds the
 * reader that owns the file handle. ReadEventsAsync walks the index in chunks and calls
 * ReadEventAsync for each entry, which gets its bytes through EnsureBytesAsync's forward window or
 * back buffer, or the extra-detail spill buffer, and hands them to Decode. The slots, the spill
 * buffer and the counters are instance state that every event read reuses.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Runtime.CompilerServices;
using Microsoft.Win32.SafeHandles;

namespace Garneno.Core.Parsing;

/// <summary>
/// Parser for the native Process Monitor log format ("PML_").
///
/// The 936-byte header says where everything is: the event region, the process, string, icon and
/// host/port tables, and an index of 5-byte entries that gives each event's byte offset. Events are
/// read through the index, a window of the event region at a time.
///
/// Event byte layout, version 9:
///
///   0  u32   process index into the process table
///   4  u32   thread ID
///   8  u32   operation
///  12  u16   flags
///  20  u64   duration in 100ns ticks
///  28  u64   start time in FILETIME ticks
///  36  u32   result (NTSTATUS)
///  40  u16   stack-trace depth
///  44  u32   detail size
///  48  u32   offset, from the start of this event, of an extra-detail block (0 when there is none)
///  52          stack trace: depth x pointer
/// {detail}     per-operation detail, exactly detail-size bytes
/// {extra}      extra-detail block: u16 size, then that many bytes
/// </summary>
internal sealed class ProcmonPmlReader : IAsyncDisposable
{
    /// <summary>
    /// Size of the fixed file header; ParseHeader also requires the header's own size field, read
    /// at byte 920, to equal it.
    /// </summary>
    internal const int HeaderSize = 936;
    /// <summary>
    /// The only format version ParseHeader accepts; in this file IsPmlHead, which allows 1 to 64,
    /// is used only to tell a cut-short PML file from a non-PML one.
    /// </summary>
    internal const uint SupportedVersion = 9;
    /// <summary>
    /// Bytes before the stack trace in every event; ReadEventAsync reads these first to learn the
    /// record's full length.
    /// </summary>
    internal const int EventHeaderSize = 52;
    /// <summary>
    /// Four low offset bytes plus one high byte; EntryOffset uses the fifth only when WideOffsets
    /// is set.
    /// </summary>
    internal const int IndexEntrySize = 5;
    /// <summary>An event region ending beyond this uses the fifth byte of each index entry as well.</summary>
    internal const long NarrowEventRegionLimit = 1L << 32;
    /// <summary>
    /// Caps on the stack depth and detail size an event may claim, checked before the record length
    /// is computed, so a damaged field cannot push the total past int range. With the caps the
    /// largest record is 52 + 1024 × 8 + 262,144 = 270,388 bytes.
    /// </summary>
    internal const int MaxStackDepth = 1024;
    internal const int MaxDetailBytes = 256 * 1024;
    /// <summary>
    /// Largest table region ReadRegionAsync allocates; a longer region is truncated to this size.
    /// </summary>
    internal const long MaxTableBytes = 256L * 1024 * 1024;
    /// <summary>
    /// Upper size of the forward event window; the constructor shrinks it to the event region for
    /// small logs.
    /// </summary>
    private const int WindowSize = 4 * 1024 * 1024;
    /// <summary>Minimum size of a read behind the forward window.</summary>
    private const int BackBlockSize = 65536;
    /// <summary>
    /// Number of index entries read from the file at a time: 5 bytes each, so a 320 KB buffer no matter
    /// how many entries the log has.
    /// </summary>
    private const int IndexChunkEntries = 65536;
    /// <summary>Room for an extra-detail block read on its own: the u16 size plus up to 65,535 bytes.</summary>
    private const int ExtraBufferSize = 65537;
    /// <summary>
    /// Caps on claimed table counts, applied together with the room checks, so a corrupt count is
    /// rejected before anything loops over it.
    /// </summary>
    private const uint MaxStrings = 50_000_000;
    private const uint MaxProcesses = 10_000_000;
    private const uint MaxHostsOrPorts = 10_000_000;

    /// <summary>
    /// Owned by the reader once OpenAsync returns; DisposeAsync releases it.
    /// </summary>
    private readonly SafeFileHandle _handle;
    private readonly string _fileName;
    /// <summary>
    /// End of the event region, set to the index offset, so every event, stack trace, detail and
    /// extra-detail block must end before the index starts.
    /// </summary>
    private readonly long _eventLimit;
    private readonly long _indexOffset;
    /// <summary>
    /// Keyed by the process index each process record carries, which events refer to in their first
    /// u32.
    /// </summary>
    private readonly Dictionary<uint, ProcessEntry> _processes;
    private readonly ProcmonPmlEventDecoder _decoder;

    /// <summary>
    /// The forward window over the event region. Reads behind it go to <see cref="_back"/> instead of
    /// moving it.
    /// </summary>
    private Slot _window;
    /// <summary>
    /// Start -1 marks the slot empty so Holds never matches it; EnsureBytesAsync gives it a real
    /// buffer on the first read behind the window.
    /// </summary>
    private Slot _back = new Slot(Array.Empty<byte>(), -1, 0);
    /// <summary>
    /// Spill buffer for extra-detail blocks that the window does not hold; reused for every event,
    /// so its contents are valid only until the next ReadExtraAsync.
    /// </summary>
    private readonly byte[] _extra = new byte[ExtraBufferSize];

    /// <summary>
    /// Counts per decoded operation name for events the decoder flagged as undecoded; ordinal
    /// comparison keeps names that differ only in case apart.
    /// </summary>
    private readonly Dictionary<string, long> _undecodedOperations = new(StringComparer.Ordinal);

    /// <summary>
    /// Only OpenAsync calls this, after every header and table check has passed; the reader takes
    /// over the handle from then on.
    /// </summary>
    private ProcmonPmlReader(
        SafeFileHandle handle,
        string fileName,
        Header header,
        long indexedEvents,
        Dictionary<uint, ProcessEntry> processes,
        ProcmonPmlEventDecoder decoder,
        List<string> tableWarnings)
    {
        _handle = handle;
        _fileName = fileName;
        _eventLimit = header.IndexOffset;
        _indexOffset = header.IndexOffset;
        _processes = processes;
        _decoder = decoder;
        TableWarnings = tableWarnings;

        PointerSize = header.PointerSize;
        // Example: an index at byte 5,000,000,000 lies past 4,294,967,296, so every entry's fifth
        // byte counts; an index at 3,000,000,000 leaves it ignored.
        WideOffsets = _eventLimit > NarrowEventRegionLimit;
        DeclaredEventCount = header.EventCount;
        IndexedEventCount = indexedEvents;

        // At least 1 byte, so the window buffer is never empty. Example: an index at byte 10,936
        // leaves a 10,000-byte event region and a 10,000-byte window; any region above 4 MiB gets
        // the full 4 MiB.
        var events = Math.Max(_eventLimit - HeaderSize, 1L);
        var initial = (int)Math.Min(WindowSize, events);
        // Start -1 means nothing is loaded yet, so the first EnsureBytesAsync call fills the
        // window from the first event requested.
        _window = new Slot(new byte[initial], -1, 0);
    }

    /// <summary>
    /// Offsets as read at fixed header positions; IndexOffset is already clamped to long range,
    /// while the others stay unsigned and are range-checked where they are used.
    /// </summary>
    private sealed record Header(int PointerSize, ulong MaxApplicationAddress, uint EventCount,
        ulong EventsOffset, long IndexOffset, ulong ProcessOffset, ulong StringsOffset, ulong IconsOffset, ulong HostsOffset)
    {
        /// <summary>
        /// Every table start, used by RegionEnd to find where a region stops; the zero offset of an
        /// absent table never exceeds a real start, so it never cuts a region short.
        /// </summary>
        public ulong[] TableOffsets => [EventsOffset, (ulong)IndexOffset, ProcessOffset, StringsOffset, IconsOffset, HostsOffset];
    }

    /// <summary>A contiguous run of the file's bytes together with where they start.</summary>
    private readonly record struct Slot(byte[] Buffer, long Start, int Length)
    {
        /// <summary>
        /// A slot with Start below zero holds nothing. Example: Start 1,000 and Length 500 hold 100
        /// bytes at 1,400 (ending at 1,500) but not 100 bytes at 1,450.
        /// </summary>
        public bool Holds(long start, int length) => Start >= 0 && start >= Start && start + length <= Start + Length;
    }

    private readonly record struct ProcessEntry(string Name, uint Pid, string User, bool Is64);

    public int PointerSize { get; }
    /// <summary>
    /// True only if at least one process record was parsed; a missing, damaged or wholly unreadable
    /// table leaves it false.
    /// </summary>
    public bool ProcessTableLoaded => _processes.Count > 0;
    public bool WideOffsets { get; }
    public long DeclaredEventCount { get; }
    public long IndexedEventCount { get; }
    public IReadOnlyList<string> TableWarnings { get; }
    public long EventsRead { get; private set; }
    public long UnreadableEvents { get; private set; }
    public string? FirstUnreadable { get; private set; }
    public long DetailErrors { get; private set; }
    public string? FirstDetailError { get; private set; }
    public long UndecodedEvents { get; private set; }
    /// <summary>Events per operation that no decoder handled.</summary>
    public IReadOnlyDictionary<string, long> UndecodedOperations => _undecodedOperations;
    public long UnresolvedProcessEvents { get; private set; }
    public long BadTimestampEvents { get; private set; }
    public string? FirstBadTimestamp { get; private set; }
    /// <summary>
    /// Bytes read by the window, back-buffer and spill reads; index and table reads are not
    /// counted.
    /// </summary>
    internal long EventBytesRead { get; private set; }
    public string? StoppedReason { get; private set; }

    /// <summary>
    /// True when <paramref name="head"/> opens with the PML_ signature followed by a u32 format version
    /// between 1 and 64.
    /// </summary>
    internal static bool IsPmlHead(ReadOnlySpan<byte> head) =>
        head.Length >= 8 && head[..4].SequenceEqual("PML_"u8) &&
        BinaryPrimitives.ReadUInt32LittleEndian(head[4..]) is >= 1 and <= 64;

    /// <summary>
    /// Validates and loads everything except the events. Missing or damaged tables only add
    /// warnings, which the reader later exposes as TableWarnings. A bad header, an empty log or a
    /// bitness contradiction throws ProcmonPmlFormatException instead.
    /// </summary>
    public static async Task<ProcmonPmlReader> OpenAsync(string path, ProcmonPmlReaderOptions options, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentNullException.ThrowIfNull(options);

        var name = Path.GetFileName(path);
        // Sharing read, write and delete lets a capture still held open by another writer be read,
        // which is why later reads can come up short and are treated as a stop rather than an
        // error.
        var handle = File.OpenHandle(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete,
            FileOptions.RandomAccess | FileOptions.Asynchronous);

        try
        {
            var length = RandomAccess.GetLength(handle);
            if (length < HeaderSize)
            {
                // Reads whatever bytes exist so the signature decides between the two messages; a
                // zero-length file yields an empty span and is reported as not PML.
                var head = new byte[(int)Math.Max(length, 0)];
                var got = await ReadFullyAsync(handle, head, 0, cancellationToken).ConfigureAwait(false);
                if (!IsPmlHead(head.AsSpan(0, got)))
                {
                    throw NotPml(name);
                }

                throw Refuse(string.Create(CultureInfo.InvariantCulture,
                    $"'{name}' is a Process Monitor log that has been cut short: it is {length:N0} bytes, smaller than the {HeaderSize:N0}-byte PML header. Copy the complete file again."));
            }

            var header = new byte[HeaderSize];
            await ReadFullyAsync(handle, header, 0, cancellationToken).ConfigureAwait(false);
            var parsed = ParseHeader(header, length, name);

            var warnings = new List<string>();
            // Decided before any table loads, so an empty or unusable index fails fast; the result
            // bounds ReadEventsAsync.
            var indexed = IndexedEntries(parsed, length, name, warnings);

            var strings = ProcmonPmlStringTable.Empty;
            if (TableUsable(parsed.StringsOffset, length, "string table", "process names and users are blank", warnings))
            {
                strings = ParseStrings(await ReadRegionAsync(handle, parsed, parsed.StringsOffset, length, cancellationToken).ConfigureAwait(false), warnings);
            }

            var processes = new Dictionary<uint, ProcessEntry>();
            if (TableUsable(parsed.ProcessOffset, length, "process table", "Process Name and PID are blank", warnings))
            {
                processes = ParseProcesses(await ReadRegionAsync(handle, parsed, parsed.ProcessOffset, length, cancellationToken).ConfigureAwait(false), strings, parsed.PointerSize, warnings);
            }

            // The string table tallies entries it could not read; the warning reports them once,
            // against the table's total.
            if (strings.UnreadableEntries > 0)
            {
                warnings.Add(string.Create(CultureInfo.InvariantCulture,
                    $"{strings.UnreadableEntries:N0} of {strings.Count:N0} string-table entries are unreadable (damaged, or overlapping other entries beyond the table's own size); the names that use them are blank."));
            }

            // Runs after the process table loads, because it votes with the processes' own 64-bit
            // flags; with no processes there is nothing to check.
            CheckBitnessAgainstProcesses(parsed, processes, name);

            var hosts = new Dictionary<UInt128, string>();
            var ports = new Dictionary<int, string>();
            if (TableUsable(parsed.HostsOffset, length, "host and port table", "network addresses and ports are shown as numbers", warnings))
            {
                ParseHostsAndPorts(await ReadRegionAsync(handle, parsed, parsed.HostsOffset, length, cancellationToken).ConfigureAwait(false), hosts, ports, warnings);
            }

            // The decoder gets the pointer size and the host and port maps; the reader keeps only
            // the process map itself.
            var decoder = new ProcmonPmlEventDecoder(parsed.PointerSize, options, hosts, ports);
            return new ProcmonPmlReader(handle, name, parsed, indexed, processes, decoder, warnings);
        }
        catch
        {
            // Any failure before the reader exists disposes the handle here, because nothing else
            // holds it yet.
            handle.Dispose();
            throw;
        }
    }

    public ValueTask DisposeAsync()
    {
        // Only the file handle is released.
        _handle.Dispose();
        return ValueTask.CompletedTask;
    }

    // ---- header ----

    private static ProcmonPmlFormatException Refuse(string message) => new(message);

    private static ProcmonPmlFormatException NotPml(string fileName) => Refuse(string.Create(CultureInfo.InvariantCulture,
        $"'{fileName}' is not a Process Monitor log: it does not start with the PML_ signature."));

    /// <summary>
    /// Damage messages suggest exporting the log to CSV with Process Monitor, naming the CSV after
    /// the log file.
    /// </summary>
    private static ProcmonPmlFormatException Damaged(string fileName, string what) => Refuse(string.Create(CultureInfo.InvariantCulture,
        $"'{fileName}' is a damaged Process Monitor log: {what}. If it is a partial copy, copy the complete file again; otherwise open it in Process Monitor and export it to CSV (Procmon.exe /OpenLog \"{fileName}\" /SaveAs \"{Path.ChangeExtension(fileName, ".csv")}\") and load the CSV."));

    /// <summary>
    /// Checks run in a fixed order: signature, version, bitness, header size, bitness against the
    /// address bound, and then the two offsets the reader cannot work without. Every field is
    /// little-endian at a fixed byte position.
    /// </summary>
    private static Header ParseHeader(byte[] bytes, long fileLength, string fileName)
    {
        var span = bytes.AsSpan();

        if (!span[..4].SequenceEqual("PML_"u8))
        {
            throw NotPml(fileName);
        }

        var version = BinaryPrimitives.ReadUInt32LittleEndian(span[4..]);
        if (version != SupportedVersion)
        {
            throw Refuse(string.Create(CultureInfo.InvariantCulture,
                $"'{fileName}' is a Process Monitor log in format version {version}; Garneno reads version {SupportedVersion}, the format current Process Monitor releases write. Open it in Process Monitor and export it to CSV (Procmon.exe /OpenLog \"{fileName}\" /SaveAs \"{Path.ChangeExtension(fileName, ".csv")}\"), then load the CSV."));
        }

        var bitness = BinaryPrimitives.ReadUInt32LittleEndian(span[8..]);
        // Only 0 (4-byte pointers) and 1 (8-byte pointers) are valid; the value sets PointerSize
        // below.
        if (bitness > 1)
        {
            throw Damaged(fileName, string.Create(CultureInfo.InvariantCulture, $"its bitness field is {bitness} (expected 0 or 1)"));
        }

        var headerSize = BinaryPrimitives.ReadUInt64LittleEndian(span[920..]);
        if (headerSize != HeaderSize)
        {
            throw Damaged(fileName, string.Create(CultureInfo.InvariantCulture, $"its header-size field is 0x{headerSize:X} (expected 0x{HeaderSize:X})"));
        }

        var maxApplicationAddress = BinaryPrimitives.ReadUInt64LittleEndian(span[616..]);
        // A 32-bit claim is disproved when the address bound needs more than 32 bits; the opposite
        // case is checked against the process table later, in CheckBitnessAgainstProcesses.
        if (bitness == 0 && maxApplicationAddress > 0xFFFFFFFFUL)
        {
            throw Damaged(fileName, string.Create(CultureInfo.InvariantCulture,
                $"its bitness field says 32-bit, but its maximum application address is 0x{maxApplicationAddress:X}, a 64-bit value, so every event would be decoded at the wrong pointer size"));
        }

        // IndexOffset is clamped to long.MaxValue before the cast, so an enormous value stays
        // positive and fails the range check below instead of wrapping negative.
        var header = new Header(
            PointerSize: bitness == 1 ? 8 : 4,
            MaxApplicationAddress: maxApplicationAddress,
            EventCount: BinaryPrimitives.ReadUInt32LittleEndian(span[564..]),
            EventsOffset: BinaryPrimitives.ReadUInt64LittleEndian(span[576..]),
            IndexOffset: (long)Math.Min(BinaryPrimitives.ReadUInt64LittleEndian(span[584..]), long.MaxValue),
            ProcessOffset: BinaryPrimitives.ReadUInt64LittleEndian(span[592..]),
            StringsOffset: BinaryPrimitives.ReadUInt64LittleEndian(span[600..]),
            IconsOffset: BinaryPrimitives.ReadUInt64LittleEndian(span[608..]),
            HostsOffset: BinaryPrimitives.ReadUInt64LittleEndian(span[928..]));

        // A zero events or index offset means the capture was never finished, and the file is
        // refused rather than scanned for events.
        if (header.EventsOffset == 0 || header.IndexOffset == 0)
        {
            throw Refuse(string.Create(CultureInfo.InvariantCulture,
                $"'{fileName}' is a Process Monitor capture that was never closed: Process Monitor was still writing it, or stopped before it finished saving, so the file has no event index to read. Stop the capture and save it from Process Monitor (File > Save), or copy the file again after Process Monitor has closed it."));
        }

        // The event region may start exactly at the file's end, but the index must start before
        // it, so at least one index byte exists.
        if (header.EventsOffset < HeaderSize || header.EventsOffset > (ulong)fileLength)
        {
            throw Damaged(fileName, string.Create(CultureInfo.InvariantCulture, $"its event region starts at byte {header.EventsOffset:N0}, outside the {fileLength:N0}-byte file"));
        }

        if (header.IndexOffset < HeaderSize || header.IndexOffset >= fileLength)
        {
            throw Damaged(fileName, string.Create(CultureInfo.InvariantCulture, $"its event index should start at byte {header.IndexOffset:N0}, but the file is {fileLength:N0} bytes, so the copy looks truncated"));
        }

        return header;
    }

    /// <summary>
    /// Counts whole 5-byte entries between the index start and the next table or the file end, then
    /// trusts the smaller of that and the header's count. Example: 503 bytes of index give 100
    /// entries, with the 3-byte tail ignored; a declared 120 yields 100 plus a warning, while a
    /// declared 80 yields 80.
    /// </summary>
    private static long IndexedEntries(Header header, long fileLength, string fileName, List<string> warnings)
    {
        var end = RegionEnd(header, header.IndexOffset, fileLength);
        var indexed = (end - header.IndexOffset) / IndexEntrySize;
        var declared = header.EventCount;

        // Checked before the index size, so a log that says it holds no events gets the no-events
        // message even if its index is also empty.
        if (declared == 0)
        {
            throw Refuse(string.Create(CultureInfo.InvariantCulture, $"'{fileName}' is a Process Monitor log with no events in it."));
        }

        if (indexed <= 0)
        {
            throw Damaged(fileName, "its event index is empty");
        }

        if (indexed < declared)
        {
            warnings.Add(string.Create(CultureInfo.InvariantCulture,
                $"The header announces {declared:N0} events but the event index holds only {indexed:N0} (the capture was not closed cleanly or the copy is truncated); the {indexed:N0} indexed events are loaded."));
            return indexed;
        }

        return declared;
    }

    /// <summary>The end of the region that starts at <paramref name="start"/>: the nearest table offset above it, else the end of the file.</summary>
    private static long RegionEnd(Header header, long start, long fileLength)
    {
        var end = fileLength;
        foreach (var offset in header.TableOffsets)
        {
            // Example: start 10,000 with table offsets 4,000, 25,000 and 60,000 in a 90,000-byte
            // file gives 25,000; with no offset above the start it stays 90,000.
            if (offset > (ulong)start && offset < (ulong)end)
            {
                end = (long)offset;
            }
        }

        return end;
    }

    /// <summary>
    /// Zero means the table was never written, and an offset inside the header or past the end
    /// means the copy is short. Both add a warning built from the table name and the consequence,
    /// and the caller keeps its empty default.
    /// </summary>
    private static bool TableUsable(ulong offset, long fileLength, string table, string consequence, List<string> warnings)
    {
        if (offset == 0)
        {
            warnings.Add(string.Create(CultureInfo.InvariantCulture, $"The capture has no {table} (it was not closed cleanly), so {consequence}."));
            return false;
        }

        if (offset < HeaderSize || offset >= (ulong)fileLength)
        {
            warnings.Add(string.Create(CultureInfo.InvariantCulture,
                $"The {table} should start at byte {offset:N0}, outside the {fileLength:N0}-byte file (the copy looks truncated), so {consequence}."));
            return false;
        }

        return true;
    }

    private static async Task<byte[]> ReadRegionAsync(SafeFileHandle handle, Header header, ulong offset, long fileLength, CancellationToken cancellationToken)
    {
        var start = (long)offset;
        // Reads from the offset up to RegionEnd, capped at MaxTableBytes; if the file ends early
        // the array is trimmed to what was read, so the parsers see only real bytes.
        var length = Math.Min(RegionEnd(header, start, fileLength) - start, MaxTableBytes);
        var region = new byte[length];
        var read = await ReadFullyAsync(handle, region, start, cancellationToken).ConfigureAwait(false);
        return read == region.Length ? region : region[..read];
    }

    // ---- tables ----

    /// <summary>
    /// Checks the string table's u32 entry count against the room the table has and hands the table to
    /// <see cref="ProcmonPmlStringTable"/>.
    /// </summary>
    internal static ProcmonPmlStringTable ParseStrings(byte[] region, List<string> warnings)
    {
        if (region.Length < 4)
        {
            warnings.Add("The string table is unreadable, so process names and users are blank.");
            return ProcmonPmlStringTable.Empty;
        }

        var count = BinaryPrimitives.ReadUInt32LittleEndian(region);
        // Needs at least one u32 per claimed entry after the count. Example: a 100-byte region
        // claiming 30 entries needs 4 + 120 = 124 bytes, so the table is dropped and every name is
        // blank.
        if (count > MaxStrings || 4L + (4L * count) > region.Length)
        {
            warnings.Add(string.Create(CultureInfo.InvariantCulture,
                $"The string table claims {count:N0} entries, more than it has room for, so process names and users are blank."));
            return ProcmonPmlStringTable.Empty;
        }

        return new ProcmonPmlStringTable(region, count);
    }

    /// <summary>
    /// The table is a u32 count, then count u32 values this method skips, then count u32 offsets,
    /// relative to the table start, of the process records. Unreadable records are counted and
    /// skipped. The rest are keyed by their own process index, with a later record overwriting an
    /// earlier one that has the same index.
    /// </summary>
    private static Dictionary<uint, ProcessEntry> ParseProcesses(byte[] region, ProcmonPmlStringTable strings, int pointerSize, List<string> warnings)
    {
        var processes = new Dictionary<uint, ProcessEntry>();
        if (region.Length < 4)
        {
            warnings.Add("The process table is unreadable, so Process Name and PID are blank.");
            return processes;
        }

        var count = BinaryPrimitives.ReadUInt32LittleEndian(region);
        // Two u32 values per process must fit. Example: 10 processes need 4 + 80 = 84 bytes.
        if (count > MaxProcesses || 4L + (8L * count) > region.Length)
        {
            warnings.Add(string.Create(CultureInfo.InvariantCulture,
                $"The process table claims {count:N0} processes, more than it has room for, so Process Name and PID are blank."));
            return processes;
        }

        var unreadable = 0L;
        // Start of the offset array, past the count and the first count-long u32 array.
        var offsetsAt = 4 + (4 * (int)count);

        for (var i = 0; i < count; i++)
        {
            var offset = BinaryPrimitives.ReadUInt32LittleEndian(region.AsSpan(offsetsAt + (4 * i), 4));

            if (!TryReadProcess(region, offset, strings, pointerSize, out var index, out var entry))
            {
                unreadable++;
                continue;
            }

            processes[index] = entry;
        }

        if (unreadable > 0)
        {
            warnings.Add(string.Create(CultureInfo.InvariantCulture,
                $"{unreadable:N0} of {count:N0} process-table records are unreadable; events of those processes show a blank Process Name and PID."));
        }

        return processes;
    }

    private static bool TryReadProcess(byte[] region, uint relative, ProcmonPmlStringTable strings, int pointerSize, out uint processIndex, out ProcessEntry entry)
    {
        // The record is taken as 96 + pointer size + 4 bytes, so 104 bytes in a 32-bit capture and
        // 108 in a 64-bit one. It is bounds-checked before slicing, and the long subtraction keeps
        // the room check from wrapping. Fields are read at bytes 0, 4, 52, 60 and 64.
        var record = 96 + pointerSize + 4;
        if (relative > (uint)region.Length || (long)region.Length - relative < record)
        {
            processIndex = 0;
            entry = default;
            return false;
        }

        var span = region.AsSpan((int)relative, record);
        processIndex = BinaryPrimitives.ReadUInt32LittleEndian(span);
        var pid = BinaryPrimitives.ReadUInt32LittleEndian(span[4..]);
        // Exactly 1 marks a 64-bit process; any other value counts as 32-bit for the bitness
        // check.
        var is64 = BinaryPrimitives.ReadUInt32LittleEndian(span[52..]) == 1;
        var userName = BinaryPrimitives.ReadUInt32LittleEndian(span[60..]);
        var processName = BinaryPrimitives.ReadUInt32LittleEndian(span[64..]);

        entry = new ProcessEntry(strings[processName], pid, strings[userName], is64);
        return true;
    }

    /// <summary>
    /// Checks the header's bitness against the processes themselves: a capture whose bitness field
    /// contradicts its process table would have every event decoded at the wrong pointer size.
    /// </summary>
    private static void CheckBitnessAgainstProcesses(Header header, Dictionary<uint, ProcessEntry> processes, string fileName)
    {
        // An empty process table gives no evidence, so the header's bitness is believed.
        if (processes.Count == 0)
        {
            return;
        }

        var wide = processes.Values.Count(p => p.Is64);

        // A 32-bit header is refused when 64-bit processes are a strict majority. Example: 6 of 10
        // gives 12 > 10 and throws; 5 of 10 gives 10, not greater, and passes.
        if (header.PointerSize == 4 && (wide * 2) > processes.Count)
        {
            throw Damaged(fileName, string.Create(CultureInfo.InvariantCulture,
                $"its bitness field says 32-bit, but {wide:N0} of the {processes.Count:N0} processes in its process table are 64-bit processes, so every event would be decoded at the wrong pointer size"));
        }

        if (header.PointerSize == 8 && wide == 0 && header.MaxApplicationAddress is > 0 and <= 0xFFFFFFFFUL)
        {
            // The address bound is what tells a genuine 32-bit capture apart from a 64-bit one whose
            // process walk failed; without it an all-32-bit process table is ambiguous and is believed.
            throw Damaged(fileName, string.Create(CultureInfo.InvariantCulture,
                $"its bitness field says 64-bit, but its maximum application address (0x{header.MaxApplicationAddress:X}) is a 32-bit value and none of the {processes.Count:N0} processes in its process table is 64-bit, so every event would be decoded at the wrong pointer size"));
        }
    }

    /// <summary>
    /// Host entries: 16-byte address, u32 length, UTF-16LE name. Port entries: u16 port, u16 is-UDP,
    /// u32 length, UTF-16LE name. Claimed counts are checked against at least 20 bytes per host and 8 per
    /// port before a loop runs over them.
    /// </summary>
    private static void ParseHostsAndPorts(byte[] region, Dictionary<UInt128, string> hosts, Dictionary<int, string> ports, List<string> warnings)
    {
        // Any ProcmonPmlDecodeException thrown while reading, including by the count checks below,
        // ends parsing at that point and becomes one warning; entries already added stay in the
        // maps.
        try
        {
            var span = new ProcmonPmlSpanReader(region);

            var hostCount = span.U32();
            // Example: 1,000 claimed hosts need at least 20,000 bytes left after the count; with
            // fewer, no host is added and the port list is never reached.
            if (hostCount > MaxHostsOrPorts || (long)hostCount * (16 + 4) > span.Remaining)
            {
                throw new ProcmonPmlDecodeException(string.Create(CultureInfo.InvariantCulture, $"it claims {hostCount:N0} hosts"));
            }

            for (var i = 0u; i < hostCount; i++)
            {
                var key = ProcmonPmlEventDecoder.HostKey(span.Bytes(16));
                var length = span.U32();
                // Lengths above int.MaxValue are clamped before the cast so they cannot turn
                // negative; a repeated address keeps the later name.
                hosts[key] = span.Utf16(length > int.MaxValue ? int.MaxValue : (int)length);
            }

            var portCount = span.U32();
            if (portCount > MaxHostsOrPorts || (long)portCount * (2 + 2 + 4) > span.Remaining)
            {
                throw new ProcmonPmlDecodeException(string.Create(CultureInfo.InvariantCulture, $"it claims {portCount:N0} ports"));
            }

            for (var i = 0u; i < portCount; i++)
            {
                var port = span.U16();
                var isUdp = span.U16() != 0;
                var length = span.U32();
                // Keyed by PortKey of the port and its UDP flag.
                ports[ProcmonPmlEventDecoder.PortKey(port, isUdp)] = span.Utf16(length > int.MaxValue ? int.MaxValue : (int)length);
            }
        }
        catch (ProcmonPmlDecodeException ex)
        {
            warnings.Add(string.Create(CultureInfo.InvariantCulture,
                $"The host and port table is damaged ({ex.Message}); {hosts.Count:N0} host and {ports.Count:N0} port names were read, other addresses and ports are shown as numbers."));
        }
    }

    /// <summary>Reads until <paramref name="buffer"/> is full or the file ends, absorbing short reads.</summary>
    private static async Task<int> ReadFullyAsync(SafeFileHandle handle, Memory<byte> buffer, long offset, CancellationToken cancellationToken)
    {
        // Returns fewer bytes than the buffer holds only after a read returns 0 at end of file; an
        // empty buffer returns 0 without reading. Cancellation and I/O exceptions reach the
        // caller.
        var total = 0;
        while (total < buffer.Length)
        {
            var read = await RandomAccess.ReadAsync(handle, buffer[total..], offset + total, cancellationToken).ConfigureAwait(false);
            if (read == 0)
            {
                break;
            }

            total += read;
        }

        return total;
    }

    // ---- events ----

    /// <summary>
    /// Reads every indexed event in index order. Stops where the file stops being readable (a capture
    /// whose copy was cut short, or one copied while Process Monitor was still writing) so the events
    /// read before the stop stay usable; <see cref="StoppedReason"/> says what stopped it.
    /// </summary>
    public async IAsyncEnumerable<ProcmonPmlEvent> ReadEventsAsync([EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // 5 bytes per entry: the index is read in chunks of IndexChunkEntries entries rather than held
        // whole. The buffer belongs to this enumeration.
        var index = new byte[Math.Min(IndexChunkEntries, Math.Max(IndexedEventCount, 1)) * IndexEntrySize];
        // Index chunk state: the first entry number in the buffer and how many entries it holds; a
        // count of 0 forces the first read.
        var indexChunkStart = 0L;
        var indexChunkCount = 0;
        var next = 0L;

        while (next < IndexedEventCount)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Example: with 200,000 entries, chunks start at entries 0, 65,536, 131,072 and
            // 196,608, the last holding 3,392.
            if (next >= indexChunkStart + indexChunkCount)
            {
                indexChunkStart = next;
                indexChunkCount = (int)Math.Min(IndexChunkEntries, IndexedEventCount - next);
                var bytes = indexChunkCount * IndexEntrySize;

                int got;
                try
                {
                    // An entry lies at entry number × 5 bytes past the index start; a short read
                    // means the file now ends before the index it was sized from.
                    got = await ReadFullyAsync(_handle, index.AsMemory(0, bytes), _indexOffset + (next * IndexEntrySize), cancellationToken).ConfigureAwait(false);
                }
                catch (IOException ex)
                {
                    StoppedReason = DescribeStop(next, ex);
                    break;
                }

                if (got < bytes)
                {
                    StoppedReason = DescribeShortFile(next);
                    break;
                }
            }

            // Position of this entry within the current chunk's buffer.
            var offset = EntryOffset(index.AsSpan((int)(next - indexChunkStart) * IndexEntrySize, IndexEntrySize));
            // Ordinals are 1-based and follow index order.
            var ordinal = next + 1;
            ProcmonPmlEvent decoded;

            try
            {
                var read = await ReadEventAsync(ordinal, offset, cancellationToken).ConfigureAwait(false);
                // Null means the event's bytes were not in the file; ReadEventAsync has already
                // set StoppedReason.
                if (read is null)
                {
                    break;
                }

                decoded = read.Value;
            }
            catch (IOException ex)
            {
                StoppedReason = DescribeStop(next, ex);
                break;
            }

            // Unreadable events are yielded too, with their error, so EventsRead counts them; only
            // a stop ends the enumeration early.
            EventsRead++;
            yield return decoded;
            next++;
        }
    }

    /// <summary>
    /// Takes the zero-based entry number and reports it 1-based.
    /// </summary>
    private string DescribeStop(long index, IOException ex) => string.Create(CultureInfo.InvariantCulture,
        $"Reading '{_fileName}' stopped at event {index + 1:N0} of {IndexedEventCount:N0} ({ex.Message}); the events before it are loaded.");

    private string DescribeShortFile(long index) => string.Create(CultureInfo.InvariantCulture,
        $"Reading '{_fileName}' stopped at event {index + 1:N0} of {IndexedEventCount:N0}: the file is shorter than its event index says (it may have changed while being read); the events before it are loaded.");

    /// <summary>
    /// A 5-byte index entry: a little-endian u32 offset, widened by the fifth byte when the event region
    /// reaches past <see cref="NarrowEventRegionLimit"/>.
    /// </summary>
    private long EntryOffset(ReadOnlySpan<byte> entry)
    {
        // Example: bytes 10 00 00 00 01 give 0x10 normally and 0x1_0000_0010 when WideOffsets is
        // set.
        var low = BinaryPrimitives.ReadUInt32LittleEndian(entry);
        return WideOffsets ? low | ((long)entry[4] << 32) : low;
    }

    /// <summary>
    /// Reads the fixed event header to learn the full length, makes sure the whole record sits in
    /// one slot, then locates any extra-detail block. Bad fields produce an Unreadable placeholder
    /// and the enumeration goes on; bytes absent from the file return null, which stops it.
    /// </summary>
    private async ValueTask<ProcmonPmlEvent?> ReadEventAsync(long ordinal, long offset, CancellationToken cancellationToken)
    {
        // Rejected before any read, so a wild offset in one entry does not move the window.
        if (offset < HeaderSize || offset + EventHeaderSize > _eventLimit)
        {
            return Unreadable(ordinal, string.Create(CultureInfo.InvariantCulture, $"event offset 0x{offset:X} lies outside the event region"));
        }

        var first = await EnsureBytesAsync(offset, EventHeaderSize, cancellationToken).ConfigureAwait(false);
        if (first is null)
        {
            // Converts the 1-based ordinal back to the zero-based number DescribeShortFile
            // expects.
            StoppedReason = DescribeShortFile(ordinal - 1);
            return null;
        }

        var firstInFirst = (int)(offset - first.Value.Start);
        var header = first.Value.Buffer.AsSpan(firstInFirst, EventHeaderSize);
        // These three values are copied out now because the next EnsureBytesAsync may refill the
        // same buffer the header span points into.
        var stackDepth = BinaryPrimitives.ReadUInt16LittleEndian(header[40..]);
        var detailSize = BinaryPrimitives.ReadUInt32LittleEndian(header[44..]);
        var extraOffset = BinaryPrimitives.ReadUInt32LittleEndian(header[48..]);

        if (stackDepth > MaxStackDepth)
        {
            return Unreadable(ordinal, string.Create(CultureInfo.InvariantCulture, $"stack depth {stackDepth} implausible"));
        }

        if (detailSize > MaxDetailBytes)
        {
            return Unreadable(ordinal, string.Create(CultureInfo.InvariantCulture, $"detail size {detailSize} implausible"));
        }

        // Example: depth 10 in a 64-bit capture with 300 detail bytes gives 52 + 80 + 300 = 432
        // bytes.
        var total = EventHeaderSize + (stackDepth * PointerSize) + (int)detailSize;
        if (offset + total > _eventLimit)
        {
            return Unreadable(ordinal, string.Create(CultureInfo.InvariantCulture, $"record of {total} bytes at 0x{offset:X} runs past the event region"));
        }

        // Asks again for the whole record; if the slot that served the header does not hold all of
        // it, a slot is refilled starting at this event so the record lies in one contiguous
        // buffer.
        var with = await EnsureBytesAsync(offset, total, cancellationToken).ConfigureAwait(false);
        if (with is null)
        {
            StoppedReason = DescribeShortFile(ordinal - 1);
            return null;
        }

        var window = with.Value;
        var at = (int)(offset - window.Start);
        var hasExtra = false;
        var extraInWindow = false;
        var extraStart = 0;
        var extraLength = 0;
        string? extraError = null;

        if (extraOffset != 0)
        {
            var spanStart = offset + extraOffset;
            // The block must begin at or after the record's end, and its u16 size must fit inside
            // the event region. Example: a 432-byte record at 0x1000 with extra offset 432 puts
            // the size field at 0x11B0.
            if (extraOffset < total || spanStart + 2 > _eventLimit)
            {
                extraError = "extra-detail offset out of range";
            }
            else if (window.Holds(spanStart, 2))
            {
                // The size field is read straight from the window when it is there; the block
                // itself may still cross the window's end.
                var size = BinaryPrimitives.ReadUInt16LittleEndian(window.Buffer.AsSpan((int)(spanStart - window.Start), 2));
                if (spanStart + 2 + size > _eventLimit)
                {
                    extraError = "extra-detail block overruns";
                }
                else if (window.Holds(spanStart, 2 + size))
                {
                    // The block lies wholly in the window, so it is used in place, just past its
                    // size field, without copying.
                    hasExtra = true;
                    extraInWindow = true;
                    extraStart = (int)(spanStart - window.Start) + 2;
                    extraLength = size;
                }
                else
                {
                    (hasExtra, extraLength, extraError) = await ReadExtraAsync(spanStart, cancellationToken).ConfigureAwait(false);
                    // ReadExtraAsync leaves the size field at the spill buffer's start, so the
                    // data begins at index 2.
                    extraStart = 2;
                }
            }
            else
            {
                (hasExtra, extraLength, extraError) = await ReadExtraAsync(spanStart, cancellationToken).ConfigureAwait(false);
                extraStart = 2;
            }
        }

        // Decode is told which buffer holds the extra data; a spill read does not touch the
        // window, so window.Buffer still holds the record.
        return Decode(ordinal, window.Buffer, at, total, stackDepth, hasExtra, extraInWindow, extraStart, extraLength, extraError);
    }

    /// <summary>
    /// Reads an extra-detail block (a u16 size, then that many bytes) that the window does not hold into
    /// the spill buffer.
    /// </summary>
    private async ValueTask<(bool Has, int Length, string? Error)> ReadExtraAsync(long extraAt, CancellationToken cancellationToken)
    {
        // Reads up to 65,537 bytes in one go, fewer where the event region ends, then checks the
        // size field against what came back. Example: 40 bytes left before the index and a size of
        // 50 need 52 bytes, so the block overruns.
        var capacity = (int)Math.Min(ExtraBufferSize, _eventLimit - extraAt);
        var read = await ReadFullyAsync(_handle, _extra.AsMemory(0, capacity), extraAt, cancellationToken).ConfigureAwait(false);
        EventBytesRead += read;

        if (read < 2)
        {
            return (false, 0, "extra-detail offset out of range");
        }

        var size = BinaryPrimitives.ReadUInt16LittleEndian(_extra);
        return 2 + size > read
            ? (false, 0, "extra-detail block overruns")
            : (true, size, null);
    }

    /// <summary>
    /// Returns a slot holding <paramref name="length"/> bytes at <paramref name="start"/>: the forward
    /// window or the back buffer when either already holds them; otherwise a read behind the window fills
    /// <see cref="_back"/>, and any other read refills <see cref="_window"/> from <paramref name="start"/>.
    /// Returns null when the file cannot supply <paramref name="length"/> bytes there.
    /// </summary>
    private async ValueTask<Slot?> EnsureBytesAsync(long start, int length, CancellationToken cancellationToken)
    {
        if (_window.Holds(start, length))
        {
            return _window;
        }

        if (_back.Holds(start, length))
        {
            return _back;
        }

        // Only a read that starts before a loaded window goes to the back buffer; with an empty
        // window, or a read at or after the window's start, the window is refilled.
        if (_window.Start >= 0 && start < _window.Start)
        {
            // A read behind the forward window goes to the back buffer, so the window keeps its place.
            var need = Math.Min(Math.Max(BackBlockSize, length), _eventLimit - start);
            if (need < length)
            {
                return null;
            }

            // The back buffer is reused when it is big enough; otherwise it is replaced with one
            // at least 64 KiB long.
            var buffer = _back.Buffer.Length >= need ? _back.Buffer : new byte[Math.Max(need, BackBlockSize)];
            var got = await ReadFullyAsync(_handle, buffer.AsMemory(0, (int)need), start, cancellationToken).ConfigureAwait(false);
            EventBytesRead += got;
            _back = new Slot(buffer, start, got);
            return got < length ? null : _back;
        }

        // The window keeps the buffer size the constructor chose and reads as much as fits before
        // the region end; if even that is shorter than the request, nothing is read.
        var wanted = (int)Math.Min(_window.Buffer.Length, _eventLimit - start);
        if (wanted < length)
        {
            return null;
        }

        var read = await ReadFullyAsync(_handle, _window.Buffer.AsMemory(0, wanted), start, cancellationToken).ConfigureAwait(false);
        EventBytesRead += read;
        // Start and Length are set even after a short read, so later Holds checks see only the
        // bytes actually read.
        _window = _window with { Start = start, Length = read };
        return read < length ? null : _window;
    }

    /// <summary>
    /// Pulls the fixed fields, hands the detail and any extra-detail bytes to the event decoder,
    /// resolves the process, checks the timestamp and updates the reader's counters. A decoder or
    /// extra-detail error is attached to the event instead of rejecting it.
    /// </summary>
    private ProcmonPmlEvent Decode(long ordinal, byte[] buffer, int at, int total, int stackDepth, bool hasExtra, bool extraInWindow, int extraStart, int extraLength, string? extraError)
    {
        var record = buffer.AsSpan(at, total);
        var processIndex = BinaryPrimitives.ReadUInt32LittleEndian(record);
        var threadId = BinaryPrimitives.ReadUInt32LittleEndian(record[4..]);
        var operation = BinaryPrimitives.ReadUInt32LittleEndian(record[8..]);
        var flags = BinaryPrimitives.ReadUInt16LittleEndian(record[12..]);
        var duration = BinaryPrimitives.ReadUInt64LittleEndian(record[20..]);
        var milliseconds = BinaryPrimitives.ReadUInt64LittleEndian(record[28..]);
        var result = BinaryPrimitives.ReadUInt32LittleEndian(record[36..]);

        // The detail starts after the stack trace, which is skipped, and runs to the record's end,
        // so its length is the detail size.
        var detail = record[(EventHeaderSize + (stackDepth * PointerSize))..];
        var extra = extraInWindow ? buffer : _extra;

        var decoded = _decoder.Decode(operation, flags, threadId, detail,
            hasExtra ? extra.AsSpan(extraStart, extraLength) : [], hasExtra);

        // A decoder error takes precedence over an extra-detail error when both exist; either way
        // the event counts once in DetailErrors.
        var error = decoded.Error ?? extraError;
        if (error is not null)
        {
            DetailErrors++;
            FirstDetailError ??= string.Create(CultureInfo.InvariantCulture, $"event {ordinal:N0}: {error}");
        }

        if (decoded.Undecoded)
        {
            UndecodedEvents++;
            _undecodedOperations[decoded.Operation] = _undecodedOperations.GetValueOrDefault(decoded.Operation) + 1;
        }

        var processName = string.Empty;
        uint? pid = null;
        // The lookup uses the event's process index, not a PID; an index the table lacks leaves a
        // blank name and a null PID.
        if (_processes.TryGetValue(processIndex, out var entry))
        {
            processName = entry.Name;
            pid = entry.Pid;
        }
        else
        {
            UnresolvedProcessEvents++;
        }

        DateTimeOffset? timestamp = null;
        // The value read at byte 28 is passed to FromFileTimeUtc as FILETIME ticks. Zero or
        // anything above the bound leaves the timestamp null and is counted, while the raw value
        // still goes into the event.
        if (milliseconds is > 0 and <= 2650467743999999999UL)
        {
            timestamp = new DateTimeOffset(DateTime.FromFileTimeUtc((long)milliseconds), TimeSpan.Zero);
        }
        else
        {
            BadTimestampEvents++;
            FirstBadTimestamp ??= string.Create(CultureInfo.InvariantCulture, $"event {ordinal:N0}: FILETIME 0x{milliseconds:X}");
        }

        // The fifteenth argument is false here; Unreadable passes true and blanks the other
        // fields.
        return new ProcmonPmlEvent(
            ordinal,
            milliseconds,
            timestamp,
            processName,
            pid,
            threadId,
            operation,
            decoded.Operation,
            decoded.Path,
            result,
            ProcmonPmlEventDecoder.ResultText(result),
            duration,
            decoded.Detail,
            error,
            false,
            decoded.Undecoded);
    }

    /// <summary>
    /// Counts the event and returns it with only its ordinal and error set, so the enumeration can
    /// go on past one damaged record; FirstUnreadable keeps only the first message.
    /// </summary>
    private ProcmonPmlEvent Unreadable(long ordinal, string error)
    {
        UnreadableEvents++;
        FirstUnreadable ??= string.Create(CultureInfo.InvariantCulture, $"event {ordinal:N0}: {error}");

        return new ProcmonPmlEvent(ordinal, 0, null, string.Empty, null, 0, 0, string.Empty, string.Empty, 0,
            string.Empty, 0, string.Empty, error, true, false);
    }
}
