/*
 * Turns one Process Monitor log event into an operation name, a path and a single "Name: value,
 * Name: value" detail string. The inputs are an event class, an operation code, a detail byte span
 * and an optional extra span. Decode resets the per-event fields and dispatches on the event class
 * to a per-class decoder. That decoder sets _operation and _path and appends items through Add
 * into the shared _items builder. File system events go further: they split by operation and IRP
 * minor code into helpers that read from three places: the detail reader, a parameter-block reader
 * sliced out of the detail, or the extra reader. Because all per-event state lives in instance
 * fields, an instance decodes one event at a time and must not serve concurrent calls.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Garneno.Core.Parsing;

/// <summary>
/// Opcode and per-opcode detail decoding for Process Monitor log events:
/// <list type="bullet">
///   <item>Opcodes and layouts without a decoder set a sticky <c>undecoded</c> signal
///   for the caller instead of producing made-up values.</item>
///   <item>A per-opcode decode fault yields the name and path with no detail entries
///   and an error note.</item>
///   <item>The registry Disposition item is emitted only for the created-new and
///   opened-existing disposition values.</item>
///   <item>Network padding is not consumed; port names come from the ports map,
///   keyed by port number and protocol.</item>
/// </list>
/// </summary>
internal sealed partial class ProcmonPmlEventDecoder(
    int pointerSize,
    ProcmonPmlReaderOptions options,
    IReadOnlyDictionary<UInt128, string> hosts,
    IReadOnlyDictionary<int, string> ports)
{
    /// <summary>Decodes one event; a decode fault yields the name with no detail entries
    /// and an error note, the events stay in the output.</summary>
    public DecodedDetail Decode(uint eventClass, ushort operation, uint tid, ReadOnlySpan<byte> detail, ReadOnlySpan<byte> extra, bool hasExtra)
    {
        // Every per-event field is reset first because the builder, counter, name, path and flag
        // are reused across calls; skipping this would leak the previous event's items and
        // undecoded flag into the next result.
        _items.Clear();
        _itemCount = 0;
        _operation = string.Empty;
        _path = string.Empty;
        _undecoded = false;
        // Kept because the thread-exit operation shows the event's own thread id rather than a
        // value from the detail bytes.
        _tid = tid;

        string? error = null;
        try
        {
            var d = new ProcmonPmlSpanReader(detail);
            // Without extra data this reader wraps an empty span, so the helpers check hasExtra or
            // x.Remaining before they read from it.
            var x = new ProcmonPmlSpanReader(hasExtra ? extra : ReadOnlySpan<byte>.Empty);

            switch (eventClass)
            {
                case 1: DecodeProcess(operation, ref d); break; // process
                case 2: DecodeRegistry(operation, ref d, ref x, hasExtra); break; // registry
                // Class 3 and class 6 events share one layout and go through the same file system
                // decoder.
                case 3: // file system
                case 6: // filter
                    DecodeFileSystem(operation, detail, ref d, ref x, hasExtra);
                    break;
                case 4: DecodeProfiling(operation, ref d); break; // profiling
                case 5: DecodeNetwork(operation, ref d); break; // network
                // An unknown event class gets a placeholder name, no path, no items and the
                // undecoded flag.
                default:
                    _operation = "<Unknown>";
                    _undecoded = true;
                    break;
            }
        }
        catch (ProcmonPmlDecodeException ex)
        {
            // A fault clears the items appended so far, so no half-decoded details appear.
            // _operation, _path and _undecoded keep whatever the decoder set before the fault.
            error = "detail: " + ex.Message;
            _items.Clear();
            // The fault may happen before the per-class decoder has named the operation; this
            // placeholder ensures the result always has a name.
            if (_operation.Length == 0)
            {
                _operation = "<Unknown>";
            }
        }

        // Error stays null on success, and the detail text is empty when no item was added.
        return new DecodedDetail(_operation, _path, _items.ToString(), error, _undecoded);
    }
    /// <summary>
    /// The N0 format in invariant culture groups digits with commas and drops decimals, e.g.
    /// 1234567 becomes "1,234,567".
    /// </summary>
    private static string Commas(long value) => value.ToString("N0", CultureInfo.InvariantCulture);
    private static string Commas(ulong value) => value.ToString("N0", CultureInfo.InvariantCulture);
    /// <summary>
    /// Lowercase hex without padding, e.g. 255 becomes "0xff".
    /// </summary>
    private static string Hex(ulong value) => $"0x{value:x}";
    private static string Dec(long value) => value.ToString(CultureInfo.InvariantCulture);
    /// <summary>
    /// Fixed English tokens regardless of culture.
    /// </summary>
    private static string Bool(bool value) => value ? "True" : "False";

    /// <summary>
    /// Clamps a detail length (UInt32 into a signed int); overflow clamps
    /// to <c>int.MaxValue</c>.
    /// </summary>
    private static int Clamp(uint value) => value <= int.MaxValue ? (int)value : int.MaxValue;

    /// <summary>
    /// File-attribute flags; <c>0</c> is the empty-value placeholder.
    /// </summary>
    private static string AttributesText(uint mask)
        => mask == 0 ? "n/a"
            : ProcmonPmlNames.MaskString(mask, ProcmonPmlNames.Attributes, string.Empty);

    /// <summary>
    /// Converts a raw SID to text (<c>S-R-A-…</c>) from the fields
    /// the reader read; an input that is not a valid SID yields the empty string.
    /// </summary>
    private static string SidText(ReadOnlySpan<byte> sid)
    {
        // A SID needs at least the 8-byte header: revision, sub-authority count, then a six-byte
        // identifier authority. Only revision 1 is accepted.
        if (sid.Length < 8 || sid[0] != 1)
        {
            return string.Empty;
        }

        int subAuthorities = sid[1];
        // The length must match exactly, e.g. 2 sub-authorities require 8 + 8 = 16 bytes; any
        // shorter or longer span yields the empty string.
        if (sid.Length != 8 + (4 * subAuthorities))
        {
            return string.Empty;
        }

        // The six authority bytes are big-endian, e.g. 00 00 00 00 00 05 accumulates to 5.
        ulong authority = 0;
        for (int i = 2; i < 8; i++)
        {
            authority = (authority << 8) | sid[i];
        }

        // The revision is hard-coded as 1 because the check above already guarantees it.
        var sb = new StringBuilder("S-1-");
        sb.Append(authority.ToString(CultureInfo.InvariantCulture));
        for (int i = 0; i < subAuthorities; i++)
        {
            // Each sub-authority is a little-endian 32-bit value, e.g. 20 00 00 00 gives 32. A
            // one-sub-authority SID with authority 5 then renders as "S-1-5-32".
            uint sub = BinaryPrimitives.ReadUInt32LittleEndian(sid.Slice(8 + (4 * i), 4));
            sb.Append('-').Append(sub.ToString(CultureInfo.InvariantCulture));
        }

        return sb.ToString();
    }
    /// <summary>
    /// Items are joined with ", " and no separator precedes the first one. _itemCount, not the
    /// builder length, decides whether a separator is needed, so it must stay in step with _items.
    /// </summary>
    private void Add(string name, string value)
    {
        if (_itemCount > 0)
        {
            _items.Append(", ");
        }

        _items.Append(name).Append(": ").Append(value);
        _itemCount++;
    }

    /// <summary>
    /// Upper file-time edge of the representable range.
    /// </summary>
    internal const ulong MaxFileTime = 2_650_467_743_999_999_999L;

    /// <summary>
    /// Formats a file time in the <c>M/d/yyyy h:mm:ss tt</c> printing style, with a
    /// <c>UTC</c> suffix unless CSV-compatible output is requested.
    /// Zero and values from <c>long.MaxValue</c> up pass through as their decimal
    /// rendering; values outside the representable range after the shift as hex.
    /// </summary>
    private string DateText(ulong fileTime)
    {
        // The cast to long makes values above long.MaxValue print as negatives, e.g.
        // 0xFFFFFFFFFFFFFFFF prints "-1". Zero prints "0".
        if (fileTime == 0 || fileTime >= unchecked((ulong)long.MaxValue))
        {
            return ((long)fileTime).ToString(CultureInfo.InvariantCulture);
        }

        // Only CSV-compatible output shifts the time, by DetailOffsetMinutes × 600,000,000 ticks.
        // For example, 60 minutes adds 36,000,000,000 ticks; other output stays UTC and is
        // labelled so.
        long compatibilityShift = _options.CsvCompatible
            ? _options.DetailOffsetMinutes * TicksPerMinute
            : 0;

        long ticks = (long)fileTime + compatibilityShift;
        // A shift that pushes the ticks below zero or past MaxFileTime falls back to the hex of
        // the original, unshifted value.
        if (ticks < 0 || (ulong)ticks > MaxFileTime)
        {
            return Hex(fileTime);
        }

        // FromFileTimeUtc counts 100-ns ticks since 1601 UTC and applies no local time-zone
        // conversion; any offset comes only from the shift above.
        var dateTime = DateTime.FromFileTimeUtc(ticks);
        // The pattern gives month and day without leading zeros and a 12-hour clock with an AM/PM
        // designator.
        string text = dateTime.ToString("M/d/yyyy h:mm:ss tt", CultureInfo.InvariantCulture);
        return _options.CsvCompatible ? text : text + " UTC";
    }

    // ── process ──

    private void DecodeProcess(ushort op, ref ProcmonPmlSpanReader d)
    {
        // The name is set before any read, so if a later read faults, Decode still reports this
        // name.
        _operation = ProcmonPmlNames.NameOr(ProcmonPmlNames.ProcessOperations, op, "<Unknown>");
        switch (op)
        {
            // Operations 0 and 1 share one header: 4 bytes skipped, the PID, 36 bytes skipped, the
            // SID and integrity blob lengths as single bytes, then two string infos.
            case 0:
            case 1:
                d.Skip(4);
                uint pid = d.U32();
                d.Skip(36);
                int sidLength = d.U8();
                int integrityLength = d.U8();
                ProcmonPmlStringInfo commandLine = d.StringInfo();
                ProcmonPmlStringInfo currentDirectory = d.StringInfo();
                // The 2 bytes and both blobs are skipped without decoding because the string
                // bodies come after them. The bodies are then read in the same order as their
                // infos.
                d.Skip(2 + sidLength + integrityLength);
                // The first string body becomes the path, and the second is emitted under the
                // "Command line" item.
                _path = d.DetailString(commandLine);
                string commandText = d.DetailString(currentDirectory);
                Add("PID", Dec(pid));
                Add("Command line", commandText);
                break;
            case 7:
                uint parentPid = d.U32();
                ProcmonPmlStringInfo processCommand = d.StringInfo();
                ProcmonPmlStringInfo processDirectory = d.StringInfo();
                uint environmentLength = d.U32();
                string command = d.DetailString(processCommand);
                string directory = d.DetailString(processDirectory);
                // The environment length is in UTF-16 characters and is doubled to bytes, e.g. 100
                // characters become 200 bytes. Values above 0x3FFFFFFF would overflow int when
                // doubled, so they are capped at int.MaxValue.
                List<string> environment = d.MultiString(
                    (int)(environmentLength > 0x3FFFFFFF ? int.MaxValue : environmentLength * 2));
                Add("Parent PID", Dec(parentPid));
                Add("Command line", command);
                Add("Current directory", directory);
                // The separator is also placed before the first entry, so every environment string
                // begins on its own marked line.
                Add("Environment", "\r;\t" + string.Join( "\r;\t",environment));
                break;
            case 2:
            case 8:
                // The exit status is read as signed, so 0xC0000005 prints as -1073741819. Kernel
                // time precedes user time in the bytes, but user time is emitted first.
                int exitStatus = (int)d.U32();
                ulong kernel = d.U64();
                ulong user = d.U64();
                ulong workingSet = d.U64();
                ulong peakWorkingSet = d.U64();
                ulong privateBytes = d.U64();
                ulong peakPrivateBytes = d.U64();
                Add("Exit Status", Dec(exitStatus));
                // Both times are 100-ns tick counts rendered by DurationText as seconds with seven
                // fractional digits.
                Add("User Time", $"{DurationText(user)} seconds");
                Add("Kernel Time", $"{DurationText(kernel)} seconds");
                Add("Private Bytes", Commas(privateBytes));
                Add("Peak Private Bytes", Commas(peakPrivateBytes));
                Add("Working Set", Commas(workingSet));
                Add("Peak Working Set", Commas(peakWorkingSet));
                break;
            case 3:
                // Thread creation carries the new thread id as the first detail DWORD.
                Add("Thread ID", Dec(d.U32()));
                break;
            case 4:
                // Thread exit: leading DWORD, then two times (kernel first), shown
                // without a unit.
                d.Skip(4);
                ulong firstTimer = d.U64();
                ulong secondTimer = d.U64();
                // This value comes from the event header passed to Decode, not from the detail
                // bytes.
                Add("Thread ID", Dec(_tid));
                Add("User Time", DurationText(secondTimer));
                Add("Kernel Time", DurationText(firstTimer));
                break;
            case 5:
                // The image base is as wide as the log's pointer size, so the image size and
                // string info offsets shift with it.
                ulong imageBase = d.Pointer(_pointerSize);
                uint imageSize = d.U32();
                ProcmonPmlStringInfo imagePath = d.StringInfo();
                // Two bytes separate the string info from the path body.
                d.Skip(2);
                _path = d.DetailString(imagePath);
                Add("Image Base", Hex(imageBase));
                Add("Image Size", Hex(imageSize));
                break;
            default:
                // Other process operations keep their table name, give no items and are flagged
                // for the caller.
                _undecoded = true;
                break;
        }
    }

    // ── profiling ──

    private void DecodeProfiling(ushort op, ref ProcmonPmlSpanReader d)
    {
        // Only profiling operation 1 has a known layout; every other operation is flagged as
        // undecoded.
        _operation = ProcmonPmlNames.NameOr(ProcmonPmlNames.ProfilingOperations, op, "<Unknown>");
        if (op == 1)
        {
            // User time, kernel time, working set, private bytes.
            ulong userTime = d.U64();
            ulong kernelTime = d.U64();
            ulong workingSet = d.U64();
            ulong privateBytes = d.U64();
            Add("User Time", $"{DurationText(userTime)} seconds");
            Add("Kernel Time", $"{DurationText(kernelTime)} seconds");
            Add("Private Bytes", Commas(privateBytes));
            // The emission order differs from the byte order: private bytes come before working
            // set.
            Add("Working Set", Commas(workingSet));
        }
        else
        {
            _undecoded = true;
        }
    }

    // ── network ──

    private void DecodeNetwork(ushort op, ref ProcmonPmlSpanReader d)
    {
        // Bits 0 and 1 are passed to HostText for the source and destination, where a set bit
        // selects four-byte dotted-decimal formatting.
        ushort flags = d.U16();
        bool sourceIsLocal = (flags & 1) != 0;
        bool destinationIsLocal = (flags & 2) != 0;
        // Bit 2 picks the "TCP " or "UDP " prefix and also the protocol half of the port-map key.
        bool tcp = (flags & 4) != 0;
        d.Skip(2); // Always 0.

        uint length = d.U32();
        // Both addresses are always 16 bytes wide; an IPv4 address uses only the first four.
        ReadOnlySpan<byte> sourceAddress = d.Bytes(16);
        ReadOnlySpan<byte> destinationAddress = d.Bytes(16);
        ushort sourcePort = d.U16();
        ushort destinationPort = d.U16();
        // Padding is not consumed; the strings below are read from the current position.

        string protocol = ProcmonPmlNames.NameOr(ProcmonPmlNames.NetworkOperations, op, "<Unknown>");
        // The name is the protocol prefix followed by the table name, or "<Unknown>" for an
        // operation missing from the table.
        _operation = $"{(tcp ? "TCP " : "UDP ")}{protocol}";

        // A mapped port name replaces the number, e.g. TCP port 443 is looked up under 0x101BB. An
        // unmapped port prints in decimal.
        string src = _ports.TryGetValue(PortKey(sourcePort, tcp), out string? sourceName) ? sourceName : Dec(sourcePort);
        string dst = _ports.TryGetValue(PortKey(destinationPort, tcp), out string? destinationName) ? destinationName : Dec(destinationPort);
        // Path format is "host:port -> host:port".
        _path = $"{HostText(sourceAddress, sourceIsLocal)}:{src} -> {HostText(destinationAddress, destinationIsLocal)}:{dst}";

        Add("Length", Dec(length));

        // Name/value strings appended as item pairs.
        List<string> extra = d.MultiString(-1);
        // A trailing unpaired string is dropped and at most six pairs are kept, e.g. 15 strings
        // give 7 pairs, which are capped to 6.
        int pairs = Math.Min(extra.Count / 2, NetworkMaxPairs);
        for (int i = 0; i < pairs; i++)
        {
            Add(extra[2 * i], extra[(2 * i) + 1]);
        }
    }

    /// <summary>
    /// Port numbers fit in 16 bits, so bit 16 separates the protocols: UDP 53 maps to 53 and TCP 53
    /// maps to 65589. The ports map must be built with the same keys.
    /// </summary>
    internal static int PortKey(ushort port, bool tcp)
        => port | (tcp ? 0x10000 : 0);

    private string HostText(ReadOnlySpan<byte> address, bool v4)
    {
        // Map: key is the complete 16-byte address, read as a little-endian
        // 128-bit unsigned integer.
        if (_hosts.TryGetValue(HostKey(address), out string? mapped) && mapped.Length > 0)
        {
            return mapped;
        }

        // The map is consulted for both address families first. A mapped name that is empty falls
        // through to numeric formatting.
        if (v4)
        {
            // Only the first four bytes are printed, each in decimal.
            return FormattableString.Invariant($"{address[0]}.{address[1]}.{address[2]}.{address[3]}");
        }

        // Eight big-endian 16-bit groups in lowercase hex without leading zeros and without "::"
        // compression, so loopback prints as "0:0:0:0:0:0:0:1". A capacity of 40 covers the
        // 39-character maximum.
        var sb = new StringBuilder(40);
        for (int i = 0; i < 16; i += 2)
        {
            if (i > 0)
            {
                sb.Append(':');
            }

            int word = (address[i] << 8) | address[i + 1];
            sb.Append(word.ToString("x", CultureInfo.InvariantCulture));
        }

        return sb.ToString();
    }
    /// <summary>
    /// Bytes 0–7 form the low half and bytes 8–15 the high half, each little-endian, so the key
    /// equals the 16 bytes read as one little-endian UInt128. Hosts map keys must be built the same
    /// way.
    /// </summary>
    internal static UInt128 HostKey(ReadOnlySpan<byte> address)
    {
        ulong high = BinaryPrimitives.ReadUInt64LittleEndian(address.Slice(8, 8));
        ulong low = BinaryPrimitives.ReadUInt64LittleEndian(address[..8]);
        return new UInt128(high, low);
    }
    /// <summary>
    /// The ticks are 100-ns units: 12,345,678 gives "1.2345678", and 5 gives "0.0000005" because
    /// the fraction is zero-padded to seven digits.
    /// </summary>
    internal static string DurationText(ulong ticks)
        => FormattableString.Invariant($"{ticks / 10_000_000UL}.{ticks % 10_000_000UL:D7}");

    /// <summary>
    /// A status missing from the table prints as uppercase hex without padding, e.g. 0x1234 gives
    /// "0x1234".
    /// </summary>
    internal static string ResultText(uint status)
        => ProcmonPmlTables.NtStatusNames.TryGetValue(status, out string? name)
            ? name
            : FormattableString.Invariant($"0x{status:X}");

    private void DecodeRegistry(ushort op, ref ProcmonPmlSpanReader d, ref ProcmonPmlSpanReader x, bool hasExtra)
    {
        // Every registry layout starts with the key name's string info. The fields after it depend
        // on the operation, and fields an operation does not carry stay zero.
        _operation = ProcmonPmlNames.NameOr(ProcmonPmlNames.RegistryOperations, op, "<Unknown>");
        ProcmonPmlStringInfo keyName = d.StringInfo();

        uint desiredAccess = 0, length = 0, informationClass = 0, index = 0;
        uint valueType = 0, valueLengthCap = 0;
        ProcmonPmlStringInfo hivePath = default;
        switch (op)
        {
            case 12: // the detail's string info is the loaded hive's path.
            case 14: // a second path, not emitted.
                hivePath = d.StringInfo();
                break;
            // Open and create share one layout: a 2-byte gap, then the desired access mask.
            case 0:
            case 1: // open or create key
                d.Skip(2);
                desiredAccess = d.U32();
                break;
            case 3:
            case 5: // query key / query value
                d.Skip(2);
                length = d.U32();
                informationClass = d.U32();
                break;
            case 6:
            case 7: // enum value / enum key
                d.Skip(2);
                length = d.U32();
                index = d.U32();
                informationClass = d.U32();
                break;
            // Here the length is only 16 bits wide and sits between an unknown DWORD and 2
            // trailing bytes.
            case 8: // set key information
                d.Skip(2);
                informationClass = d.U32();
                d.Skip(4); // unknown
                length = d.U16();
                d.Skip(2);
                break;
            // Set value carries the type, the declared data length, and the number of data bytes
            // actually captured in the detail.
            case 4: // set value
                d.Skip(2);
                valueType = d.U32();
                length = d.U32();
                valueLengthCap = d.U32();
                break;
        }

        // The key name body follows the per-operation header, so it can only be read after the
        // header fields above. The hive path body of operation 12 follows it in turn.
        _path = d.DetailString(keyName);
        switch (op)
        {
            case 0:
            case 1:
                RegistryOpenOrCreate(desiredAccess, ref x, hasExtra);
                break;
            case 3:
            case 7:
                RegistryQueryOrEnumKey(op, length, index, informationClass, ref x, hasExtra);
                break;

            case 5:
            case 6:
                RegistryQueryOrEnumValue(op, length, index, informationClass, ref x, hasExtra);
                break;

            case 4:
                Add("Type", RegistryTypeName(valueType));
                Add("Length", Commas(length));
                // Data is read up to the smaller of the declared and captured lengths, e.g. a
                // declared 100 bytes with 16 captured reads 16. Types outside the type-name table
                // are not read at all.
                uint dataLength = Math.Min(length, valueLengthCap);
                if (dataLength > 0 && valueType < (uint)ProcmonPmlNames.RegistryTypes.Length)
                {
                    // Set value reads its data from the detail reader; a null result adds no Data
                    // item.
                    string? data = RegistryData(ref d, valueType, dataLength, dataLength, 16);
                    if (data != null)
                    {
                        Add("Data", data);
                    }
                }

                break;
            case 8:
                RegistrySetInfoKey(informationClass, length, ref d);
                break;
            case 12:
                Add("Hive Path", d.DetailString(hivePath));
                break;
            case 14:
                // Operation 14 keeps its name and path but is flagged, since its second path is
                // not decoded.
                _undecoded = true;
                break;
            default:
                // Remaining registry operations produce only the name and path.
                break;
        }
    }
    /// <summary>
    /// A type beyond the table renders with its number, e.g. "&lt;Unknown: 11&gt;".
    /// </summary>
    private static string RegistryTypeName(uint type)
        => type < (uint)ProcmonPmlNames.RegistryTypes.Length
            ? ProcmonPmlNames.RegistryTypes[type]
            : $"<Unknown: {type}>";
    private void RegistryOpenOrCreate(uint access, ref ProcmonPmlSpanReader x, bool hasExtra)
    {
        // A zero access mask produces no items at all, even when extra data is present.
        if (access == 0)
        {
            return;
        }

        string granted = ProcmonPmlNames.Access(access, ProcmonPmlNames.RegistryGeneric, ProcmonPmlNames.RegistryAccess);
        Add("Desired Access", granted);
        // Without extra data, only the desired access is shown.
        if (!hasExtra)
        {
            return;
        }

        // The granted mask is shown only when the formatted desired access is exactly "Maximum
        // Allowed", so the check depends on the Access helper's output text. Otherwise its 4-byte
        // slot is skipped so the disposition is still read from the right offset.
        if (string.Equals(granted, "Maximum Allowed", StringComparison.Ordinal))
        {
            Add("Granted Access", ProcmonPmlNames.Access(x.U32(), ProcmonPmlNames.RegistryGeneric, ProcmonPmlNames.RegistryAccess));
        }
        else
        {
            x.Skip(4);
        }

        uint disposition = x.U32();
        // Any other disposition value adds no item.
        if (disposition is 1 or 2)
        {
            Add("Disposition", disposition == 1 ? "REG_CREATED_NEW_KEY" : "REG_OPENED_EXISTING_KEY");
        }
    }
    private void RegistryQueryOrEnumKey(ushort op, uint length, uint index, uint keyClass, ref ProcmonPmlSpanReader x, bool hasExtra)
    {
        // Enumerate key (7) shows the index, and query key (3) shows the information class name
        // instead.
        if (op == 7)
        {
            Add("Index", Commas(index));
        }
        else
        {
            Add(
                "Query",
                ProcmonPmlNames.NameOr(
                    ProcmonPmlNames.KeyInformationClass,
                    keyClass,
                    $"<Unknown: {keyClass}>"));
        }

        // Without extra data, the declared buffer length stands in for the result.
        if (!hasExtra)
        {
            Add("Length", Commas(length));
            return;
        }

        // The key information class selects the result layout. Basic (0) skips 12 bytes, node (1)
        // and full (2) skip 20, and cached (4) skips 12 before its counts.
        switch (keyClass)
        {
            case 0: // basic
                x.Skip(FltParameters);
                int nameLength = Clamp(x.U32());
                Add("Name", x.Utf16(nameLength));
                break;
            case 1: // node
                x.Skip(FltParameters
                    + sizeof(uint)
                    + sizeof(uint));
                int nodeNameLength = Clamp(x.U32());
                Add("Name", x.Utf16(nodeNameLength));
                break;
            case 2: // full
                x.Skip(FltParameters
                    + sizeof(uint)
                    + sizeof(uint));
                // Full information places 8 bytes between the subkey count and the value count.
                uint subKeys = x.U32();
                x.Skip(sizeof(uint) + sizeof(uint));
                uint values = x.U32();
                Add("SubKeys", Commas(subKeys));
                Add("Values", Commas(values));
                break;
            case 3: // name
                uint basicNameLength = x.U32();
                // For name information, the name is emitted only when enumerating; a query reads
                // only the length.
                if (op == 7)
                {
                    Add("Name", x.Utf16(Clamp(basicNameLength)));
                }
                break;
            case 4: // cached
                x.Skip(FltParameters);
                uint nodeSubKeys = x.U32();
                x.Skip(sizeof(uint));
                uint nodeValues = x.U32();
                Add("SubKeys", Commas(nodeSubKeys));
                Add("Values", Commas(nodeValues));
                break;
            case 5:
                Add("UserFlags", Hex(x.U32()));
                break;
            case 7:
                Add("HandleTags", Hex(x.U32()));
                break;
            default:
                break;
        }
    }
    private void RegistryQueryOrEnumValue(ushort op, uint length, uint index, uint valueClass, ref ProcmonPmlSpanReader x, bool hasExtra)
    {
        // Enumerate value (6) shows the index. Query value shows no query class item.
        if (op == 6)
        {
            Add("Index", Commas(index));
        }

        // Without extra data, only the declared length is shown.
        if (!hasExtra)
        {
            Add("Length", Commas(length));
            return;
        }

        // The value type sits after 4 leading bytes in every value result.
        x.Skip(4); // Unknown
        uint type = x.U32();
        string typeName = RegistryTypeName(type);

        uint dataLength;
        // Class 1 carries a further field, a data length and the value name; the name is shown
        // only when enumerating.
        if (valueClass == 1)
        {
            uint titleIndex = x.U32();
            dataLength = x.U32();
            int nameLength = Clamp(x.U32());
            string nameText = x.Utf16(nameLength);
            if (op == 6)
            {
                Add("Name", nameText);
            }

            // The field read into titleIndex is used as the absolute offset within the extra span
            // where the data starts.
            x.Seek(Clamp(titleIndex));
        }
        else if (valueClass == 2)
        {
            dataLength = x.U32();
        }
        else
        {
            Add("Type", typeName);
            return;
        }

        Add("Type", typeName);
        Add("Length", Commas(dataLength));
        if (dataLength > 0)
        {
            // Value data here comes from the extra reader, unlike set value, which reads it from
            // the detail.
            string? data = RegistryData(ref x, type, dataLength, dataLength, 0);
            if (data != null)
            {
                Add("Data", data);
            }
        }
    }
    private void RegistrySetInfoKey(uint setClass, uint length, ref ProcmonPmlSpanReader d)
    {
        // Only classes 0, 1 and 5 have names and value layouts; other classes show their number
        // and no value.
        string classText = setClass switch
        {
            0 => "KeyWriteTimeInformation",
            1 => "KeyWow64FlagsInformation",
            5 => "KeySetHandleTagsInformation",
            _ => $"<Unknown: {setClass}>",
        };
        Add("KeySetInformationClass", classText);
        Add("Length", Commas(length));
        // A zero length means no value bytes were recorded, so nothing is read.
        if (length == 0)
        {
            return;
        }

        switch (setClass)
        {
            case 0:
                // The value is read from the detail reader, after the key name body.
                Add("LastWriteTime", DateText(d.U64()));
                break;
            case 1:
                Add("Wow64Flags", Hex(d.U32()));
                break;
            case 5:
                Add("HandleTags", Hex(d.U32()));
                break;
        }
    }
    private void DecodeFileSystem(ushort op, ReadOnlySpan<byte> detail, ref ProcmonPmlSpanReader d, ref ProcmonPmlSpanReader x, bool hasExtra)
    {
        // The detail layout is the IRP minor byte, 3 padding bytes, then a parameter block of five
        // pointers plus 20 bytes. The string info and 2 bytes follow, and then the path body.
        int pointer = _pointerSize;

        int irpMinor = d.U8();
        d.Skip(3);
        int parameterStart = d.Position;
        // For example, the block is 60 bytes long with 8-byte pointers and 40 bytes with 4-byte
        // pointers.
        int parameterLength = (pointer * 5) + 20;
        d.Skip(parameterLength);

        // pb is a separate reader over just the block, so helpers can seek to fixed block offsets
        // while d moves on past the block.
        var pb = new ProcmonPmlSpanReader(detail.Slice(start: parameterStart, length: parameterLength));
        ProcmonPmlStringInfo pathInfo = d.StringInfo();
        d.Skip(2);
        // Offset 4 of the block holds the IRP flags. The next DWORD's bit 1 marks a fast I/O call.
        pb.Seek(sizeof(uint));

        uint irpFlags = pb.U32();
        bool fastIo = (pb.U32() & 2) != 0;
        bool friendlyValid = op < (ushort)ProcmonPmlNames.FileSystemFriendly.Length;
        IReadOnlyDictionary<int, string>? subTable = FrozenSubOps(op);
        string? subName = null;
        bool unknownSub = false;
        // Lock (37) is named through its own tables and is excluded here. For ops 25, 26, 30, 31
        // and 32, even an unmapped minor 0 counts as unknown; for op 47, an unmapped minor 0 does
        // not.
        if (subTable != null && op != 37)
        {
            if (subTable.TryGetValue(irpMinor, out string? mapped))
            {
                subName = mapped;
            }
            else if (irpMinor != 0 || op is 25 or 26 or 30 or 31 or 32)
            {
                unknownSub = true;
            }
        }

        // For example, minor 99 renders as "<Unknown : 99 >".
        string unknownSubText = FormattableString.Invariant($"<Unknown : {irpMinor} >");

        // An operation beyond the friendly table is always "<Unknown>". Otherwise AdvancedNames
        // picks the IRP-style name.
        if (!friendlyValid)
        {
            _operation = "<Unknown>";
        }
        else if (_options.AdvancedNames)
        {
            _operation = AdvancedFileSystemName(op, irpMinor, fastIo, unknownSub);
            if (subTable != null && op != 37)
            {
                // Advanced names do not contain the sub-operation, so it is added as a Type item.
                Add("Type", subName ?? unknownSubText);
            }
        }
        else
        {
            _operation = FriendlyFileSystemName(op, irpMinor, subName, unknownSub);
        }

        _path = d.DetailString(pathInfo);

        // An unknown minor ends decoding after the path and Type item, without setting the
        // undecoded flag.
        if (unknownSub)
        {
            if (!_options.AdvancedNames)
            {
                Add("Type", unknownSubText);
            }

            return; // the details stay empty.
        }

        // An operation outside the name tables keeps its path but is flagged as undecoded.
        if (!friendlyValid)
        {
            _undecoded = true;
            return;
        }

        DecodeFileSystemDetail(op, irpMinor, irpFlags, ref d, pb, ref x, hasExtra);
    }

    /// <summary>
    /// Maps each operation that has minor sub-operations to its minor-code name table. Operations
    /// without one return null.
    /// </summary>
    private static IReadOnlyDictionary<int, string>? FrozenSubOps(ushort op)
        => op switch
        {
            25 => ProcmonPmlTables.QueryInformationSubOps,
            26 => ProcmonPmlTables.SetInformationSubOps,
            30 => ProcmonPmlTables.QueryVolumeSubOps,
            31 => ProcmonPmlTables.SetVolumeSubOps,
            32 => ProcmonPmlTables.DirectoryControlSubOps,
            37 => ProcmonPmlTables.LockSubOps,
            47 => ProcmonPmlTables.PnpSubOps,
           _ => null,
        };

    private static string FriendlyFileSystemName(ushort op, int sub, string? subName, bool unknownSub)
    {
        if (unknownSub)
        {
            return "<Unknown>";
        }

        // Lock uses its sub-operation table by minor and falls back to the general friendly name.
        // Other operations prefer the mapped sub-operation name.
        return op == 37
            ? ProcmonPmlTables.LockSubOps.GetValueOrDefault(sub, ProcmonPmlNames.FileSystemFriendly[op])
            : subName ?? ProcmonPmlNames.FileSystemFriendly[op];
    }

    private static string AdvancedFileSystemName(ushort op, int sub, bool fastIo, bool unknownSub)
    {
        if (op == 37)
        {
            string[] locks = fastIo ? ProcmonPmlNames.LockFastIo : ProcmonPmlNames.LockIrp;
            // Lock minors 1–4 index the fast I/O or IRP lock name arrays directly. Any other minor
            // gets the general advanced name.
            return sub is >= 1 and <= 4 ? locks[sub] : ProcmonPmlNames.FileSystemAdvanced[op];
        }

        if (unknownSub)
        {
            return "<Unknown>";
        }

        // For query information through an IRP, minors of 48 and above collapse to one generic
        // name.
        if (op == 25 && !fastIo && sub >= 48)
        {
            return "IRP_MN_QUERY_INFORMATION";
        }

        // Only read, write and query information have distinct fast I/O names; other fast I/O
        // operations use the general advanced name.
        if (fastIo)
        {
            switch (op)
            {
                case 23:
                    return "FASTIO_READ";
                case 24:
                    return "FASTIO_WRITE";
                case 25:
                    return "FASTIO_QUERY_INFORMATION";
            }
        }

        return ProcmonPmlNames.FileSystemAdvanced[op];
    }

    private void DecodeFileSystemDetail(ushort op, int sub, uint irpFlags, ref ProcmonPmlSpanReader d, ProcmonPmlSpanReader pb, ref ProcmonPmlSpanReader x, bool hasExtra)
    {
        int pointer = _pointerSize;

        // File system operations missing from this switch add no items and are not flagged as
        // undecoded.
        switch (op)
        {
            case 20:
                FileSystemCreate(ref d, pb, ref x, hasExtra);
                break;
            case 3:
            case 5:
            case 23:
            case 24:
                // Read and write calls keep their length at block offset 12 and a signed 64-bit
                // offset at 12 + 2 pointers.
                pb.Seek(FltParameters);
                ulong length = pb.U32();
                pb.Seek(FltParameters + (2 * pointer));
                long offset = pb.S64();

                // When extra data has at least 4 bytes, its first DWORD replaces the requested
                // length.
                if (hasExtra && x.Remaining >= 4)
                {
                    length = x.U32();
                }

                Add("Offset", Commas(offset));
                Add("Length", Commas(length));

                // Mask 0xE001FF keeps bits 0–8 and 21–23 as named I/O flags. The priority comes
                // from bits 17–19, e.g. flags 0x40000 give priority 2, which falls back to hex
                // when it has no name.
                uint ioFlags = irpFlags & 0xE001FF;
                if (ioFlags != 0)
                {
                    Add("I/O Flags", ProcmonPmlNames.MaskString(ioFlags, ProcmonPmlNames.IoFlags, ", "));
                }

                uint priority = (irpFlags >> 17) & 7;
                if (priority != 0)
                {
                    Add("Priority", ProcmonPmlNames.NameOr(ProcmonPmlNames.Priority, priority, Hex(priority)));
                }

                break;
            case 19:
                FileSystemCreateFileMapping(ref pb);
                break;
            case 17:
                // The ending offset follows the path body in the detail and is read only when 8
                // bytes remain.
                if (d.Remaining >= 8)
                {
                    Add("EndingOffset", Commas(d.S64()));
                }

                break;
            case 2:
            case 4:
                // The MDL pointer sits at block offset 12.
                pb.Seek(FltParameters);
                Add("MDL", Hex(pb.Pointer(pointer)));
                break;
            case 25:
                if (hasExtra)
                {
                    FileSystemQueryInformation(sub, ref x, ref pb);
                }

                break;
            case 6:
                // Needs 52 bytes: four 8-byte times, two 8-byte sizes and the 4-byte attributes.
                if (hasExtra && x.Remaining >= (4 * sizeof(ulong)) + sizeof(ulong) + sizeof(ulong) + sizeof(uint))
                {
                    AddFourTimes(ref x);
                    ulong allocationSize = x.U64();
                    ulong endOfFile = x.U64();
                    uint attributes = x.U32();
                    Add("AllocationSize", Commas(allocationSize));
                    Add("EndOfFile", Commas(endOfFile));
                    Add("FileAttributes", AttributesText(attributes));
                }

                break;
            case 26:
                FileSystemSetInformation(sub, ref d);
                break;
            case 32:
                // Minor 1 lists a directory. Minor 2 shows the change-notify filter mask at block
                // offset 12 + one pointer.
                if (sub == 1)
                {
                    FileSystemQueryDirectory(ref d, pb, ref x, hasExtra);
                }
                else if (sub == 2)
                {
                    pb.Seek(FltParameters + pointer);
                    Add("Filter", ProcmonPmlNames.MaskString(pb.U32(), ProcmonPmlNames.NotifyFilter, ", "));
                }

                break;
            case 30:
                if (hasExtra)
                {
                    FileSystemQueryVolume(sub, ref x);
                }

                break;
            case 33:
            case 34:
                FileSystemControl(op, ref pb);
                break;
            case 37:
                FileSystemLock(sub, ref d, ref pb);
                break;
            case 40:
            case 41:
                pb.Seek(FltParameters);
                uint information = pb.U32();
                string infoText = ProcmonPmlNames.MaskString(information, ProcmonPmlNames.SecurityInformation, ", ");
                uint infoLeftover = ProcmonPmlNames.MaskRemainder(information, ProcmonPmlNames.SecurityInformation);
                // Bits with no name are appended as hex, e.g. 0x100 alone gives "0x100".
                if (infoLeftover != 0)
                {
                    infoText = infoText.Length > 0 ? infoText + ", " + Hex(infoLeftover) : Hex(infoLeftover);
                }

                Add("Information", infoText);
                break;
            case 21:
            case 35:
            case 39:
                // These operations dump raw parameters: the IRP flags at block offset 4, a flags
                // DWORD, then four pointer-sized arguments.
                pb.Seek(4);
                uint fileSystemIrpFlags = pb.U32(); // the full IRP flags word
                uint flags = pb.U32();
                ulong arg1 = pb.Pointer(pointer);
                ulong arg2 = pb.Pointer(pointer);
                ulong arg3 = pb.Pointer(pointer);
                ulong arg4 = pb.Pointer(pointer);
                Add("Minor ID", Hex((uint)sub));
                Add("IRP Flags", Hex(fileSystemIrpFlags));
                Add("Flags", Hex(flags));
                Add("Arg1", Hex(arg1));
                Add("Arg2", Hex(arg2 & 0xFFFFFFFF)); // Arg2 shows only its low 32 bits.
                Add("Arg3", Hex(arg3));
                Add("Arg4", Hex(arg4));
                break;
            case 28:
            case 31:
            case 42:
            case 43:
            case 44:
            case 45:
            case 46:
            case 47:
                // These operations keep their name and path but are flagged, as no detail layout
                // is decoded for them.
                _undecoded = true;
                break;
        }
    }

    /// <summary>
    /// Reads 32 bytes as four file times in creation, access, write, change order. Callers check
    /// that enough bytes remain before calling.
    /// </summary>
    private void AddFourTimes(ref ProcmonPmlSpanReader x)
    {
        ulong creation = x.U64();
        ulong access = x.U64();
        ulong write = x.U64();
        ulong change = x.U64();
        Add("CreationTime", DateText(creation));
        Add("LastAccessTime", DateText(access));
        Add("LastWriteTime", DateText(write));
        Add("ChangeTime", DateText(change));
    }

    private void FileSystemCreate(ref ProcmonPmlSpanReader d, ProcmonPmlSpanReader pb, ref ProcmonPmlSpanReader x, bool hasExtra)
    {
        int pointer = _pointerSize;
        // The options DWORD at block offset 12 + one pointer packs the disposition in its top byte
        // and the create options in its low 24 bits. For example, 0x03000040 gives disposition 3
        // and options 0x40.
        pb.Seek(FltParameters + pointer);
        uint options = pb.U32();
        uint disposition = options >> 24;
        uint createOptions = options & 0xFFFFFF;
        pb.Seek(FltParameters + (2 * pointer));
        // Attributes and share access are two 16-bit values at 12 + 2 pointers.
        uint fileAttributes = pb.U16();
        uint shareAccess = pb.U16();
        // The allocation size sits at block offset 52 with 8-byte pointers and at 36 with 4-byte
        // pointers.
        pb.Seek(pointer == 8 ? FltParameters + (5 * pointer) : 36);
        uint allocationSize = pb.U32();
        // Desired access and the SID length follow the path body in the detail, then 3 padding
        // bytes.
        uint desiredAccess = d.U32();
        int sidLength = d.U8();
        d.Skip(3);

        Add("Desired Access", ProcmonPmlNames.Access(desiredAccess, ProcmonPmlNames.FileGeneric, ProcmonPmlNames.FileAccess));
        Add("Disposition", ProcmonPmlNames.NameOr(ProcmonPmlNames.Disposition, disposition, "<unknown>"));
        Add("Options", ProcmonPmlNames.MaskString(createOptions, ProcmonPmlNames.CreateOptions, ", "));
        Add("Attributes", AttributesText(fileAttributes));
        Add("ShareMode", shareAccess != 0 ? ProcmonPmlNames.MaskString(shareAccess, ProcmonPmlNames.ShareMode, ", ") : "None");
        // The allocation size is shown as a number only for dispositions 0, 2, 3 and 5; for others
        // it prints "n/a".
        bool allocationRelevant = disposition is 0 or 2 or 3 or 5;
        Add("AllocationSize", allocationRelevant ? Commas(allocationSize) : "n/a");
        if (sidLength > 0)
        {
            Add("Impersonating", SidText(d.Bytes(sidLength)));
        }

        // OpenResult is read only when no SID was present and extra data has at least 4 bytes.
        if (hasExtra && x.Remaining >= sizeof(uint) && sidLength == 0)
        {
            Add("OpenResult", ProcmonPmlNames.NameOr(ProcmonPmlNames.OpenResult, x.U32(), "<unknown>"));
        }
    }

    private void FileSystemCreateFileMapping(ref ProcmonPmlSpanReader pb)
    {
        // The section sync type and the page protection are consecutive DWORDs at block offset 12.
        pb.Seek(FltParameters);
        uint syncType = pb.U32();
        uint pageProtection = pb.U32();
        string sync = syncType switch
        {
            0 => "SyncTypeOther",
            1 => "SyncTypeCreateSection",
            _ => "Unknown: " + Hex(syncType),
        };
        Add("SyncType", sync);

        string? protection = null;
        // The first table bit found wins, e.g. 0x06 gives "PAGE_READONLY". No protection item is
        // added when no table bit is set, even if 0x200 is.
        foreach ((uint bit, string token) in PageProtections)
        {
            if ((pageProtection & bit) != 0)
            {
                protection = token;
                break;
            }
        }

        if (protection != null)
        {
            // For example, 0x204 gives "PAGE_READWRITE|PAGE_NOCACHE".
            if ((pageProtection & 0x200) != 0)
            {
                protection += "|PAGE_NOCACHE";
            }

            Add("PageProtection", protection);
        }
    }

    private void FileSystemControl(ushort op, ref ProcmonPmlSpanReader pb)
    {
        int pointer = _pointerSize;
        // The input length, output length and control code sit at block offsets 12, 12 + one
        // pointer and 12 + two pointers.
        pb.Seek(FltParameters);
        uint inputLength = pb.U32();
        pb.Seek(FltParameters + pointer);
        uint outputLength = pb.U32();
        pb.Seek(FltParameters + (2 * pointer));
        uint ioControlCode = pb.U32();

        // An unnamed code is split into device (top 16 bits), function (bits 2–13) and method (low
        // 2 bits). For example, 0x123456 gives "0x123456 (Device:0x12 Function:3349 Method: 2)".
        string controlText = ProcmonPmlTables.IoctlNames.TryGetValue(ioControlCode, out string? known)
            ? known
            : FormattableString.Invariant($"0x{ioControlCode:x} (Device:0x{ioControlCode >> 16:x} Function:{(ioControlCode >> 2) & 0xFFF} Method: {ioControlCode & 3})");
        Add("Control", controlText);

        switch (op)
        {
            case 33: // the pipe read/write FSCTLs show their buffer lengths.
                // Lengths are chosen by matching the formatted name text, so renaming these table
                // entries would silently drop the items.
                switch (controlText)
                {
                    case "FSCTL_PIPE_INTERNAL_WRITE":
                        Add("Length", Commas(outputLength)); // quirk: length is the output buffer length.
                        break;
                    case "FSCTL_PIPE_INTERNAL_READ":
                        Add("Length", Commas(inputLength)); // quirk: and the input buffer length here.
                        break;
                    case "FSCTL_PIPE_TRANSCEIVE":
                    case "FSCTL_PIPE_INTERNAL_TRANSCEIVE":
                        Add("WriteLength", Commas(inputLength));
                        Add("ReadLength", Commas(outputLength));
                        break;
                }

                break;
        }
    }

    private void FileSystemLock(int sub, ref ProcmonPmlSpanReader d, ref ProcmonPmlSpanReader pb)
    {
        int pointer = _pointerSize;
        // The key is at 12 + one pointer and the signed byte offset at 12 + two pointers. The two
        // flag bytes come 8 bytes and one more pointer later, fail-immediately first.
        pb.Seek(FltParameters + pointer);
        uint key = pb.U32();
        pb.Seek(FltParameters + (2 * pointer));
        long offset = pb.S64();
        pb.Seek(FltParameters + (2 * pointer) + sizeof(ulong) + pointer); // ByteOffset+Key+Port
        bool failImmediately = pb.U8() != 0;
        bool exclusive = pb.U8() != 0;
        // The lock length follows the path body in the detail, and defaults to 0 when fewer than 8
        // bytes remain.
        ulong length = d.Remaining >= sizeof(ulong) ? d.U64() : 0;

        // Minor 1 shows all four items, minor 2 only offset and length, and minor 4 only the key.
        // Minor 3 shows nothing.
        if (sub == 1)
        {
            Add("Exclusive", Bool(exclusive));
        }

        if (sub is 1 or 2)
        {
            Add("Offset", Commas(offset));
            Add("Length", Commas(length));
        }

        if (sub == 1)
        {
            Add("Fail Immediately", Bool(failImmediately));
        }

        if (sub == 4)
        {
            Add("Key", Hex(key));
        }
    }

    private void FileSystemQueryInformation(int sub, ref ProcmonPmlSpanReader x, ref ProcmonPmlSpanReader pb)
    {
        // Every case reads the extra reader and checks the bytes remaining first. A short buffer
        // yields no items, but the case is not flagged.
        switch (sub)
        {
            case 4: // FileBasicInformation
            case 18: // FileAllInformation (shares the basic prefix).
            case 34: // FileNetworkOpenInformation
                // All three classes begin with the same four file times, so they share this read.
                if (x.Remaining < 4 * sizeof(ulong))
                {
                    break;
                }

                AddFourTimes(ref x);
                if (sub == 34)
                {
                    if (x.Remaining >= sizeof(ulong) + sizeof(ulong))
                    {
                        ulong allocationSize = x.U64();
                        ulong endOfFile = x.U64();
                        // These two sizes print as plain decimal, without group separators.
                        Add("AllocationSize", allocationSize.ToString(CultureInfo.InvariantCulture));
                        Add("EndOfFile", endOfFile.ToString(CultureInfo.InvariantCulture));
                    }
                }
                else
                {
                    if (x.Remaining >= sizeof(uint))
                    {
                        Add("FileAttributes", AttributesText(x.U32()));
                    }

                    // The remaining-bytes check here uses the 12-byte constant as a size: 4 bytes
                    // are skipped and then the 8-byte allocation size is read.
                    if (sub == 18 && x.Remaining >= FltParameters)
                    {
                        x.Skip(sizeof(uint));
                        Add("AllocationSize", Commas(x.U64()));
                    }
                }

                break;

            case 5: // FileStandardInformation
                if (x.Remaining >= sizeof(ulong) + sizeof(ulong) + sizeof(uint) + 1 + 1)
                {
                    ulong allocationSize = x.U64();
                    ulong endOfFile = x.U64();
                    uint numberOfLinks = x.U32();
                    bool deletePending = x.U8() != 0;
                    bool directory = x.U8() != 0;
                    Add("AllocationSize", Commas(allocationSize));
                    Add("EndOfFile", Commas(endOfFile));
                    Add("NumberOfLinks", Dec(numberOfLinks));
                    Add("DeletePending", Bool(deletePending));
                    Add("Directory", Bool(directory));
                }

                break;

            case 6: // FileInternalInformation
                if (x.Remaining >= sizeof(ulong))
                {
                    Add("IndexNumber", Hex(x.U64()));
                }

                break;

            case 7: // FileEaInformation
                if (x.Remaining >= sizeof(uint))
                {
                    Add("EaSize", Dec(x.U32()));
                }

                break;

            case 9: // FileNameInformation
                if (x.Remaining >= sizeof(uint))
                {
                    uint nameLength = x.U32();
                    pb.Seek(FltParameters);
                    uint requestLength = pb.U32();
                    // The name length is capped by the request buffer minus its 4-byte length
                    // field, then by the bytes remaining. For example, a name length of 200 with a
                    // 100-byte request reads 96 bytes.
                    nameLength = Math.Min(nameLength, requestLength >= 4 ? requestLength - 4 : 0);
                    Add("Name", x.Utf16((int)Math.Min(nameLength, (uint)x.Remaining)));
                }

                break;

            case 35: // FileAttributeTagInformation
                if (x.Remaining >= 8)
                {
                    uint attributes = x.U32();
                    uint reparseTag = x.U32();
                    Add("Attributes", AttributesText(attributes));
                    Add("ReparseTag", Hex(reparseTag));
                }

                break;

            case 22: // FileStreamInformation: a DWORD-linked chain of name lengths.
                FileSystemStreams(ref x);
                break;

            case 14: // FileCurrentPositionInformation
                if (x.Remaining >= 8)
                {
                    Add("CurrentByteOffset", Commas(x.U64()));
                }

                break;

            case 48:
            case 59:
            case 68:
            case 71:
                // no detail items.
                break;

            default:
                // Any other query class keeps the name and path but is flagged.
                _undecoded = true;
                break;
        }
    }

    private void FileSystemStreams(ref ProcmonPmlSpanReader x)
    {
        // Entries are chained by next-entry offsets relative to each entry's start. Each entry has
        // a 24-byte head (next, name length, 16 skipped bytes) before the name.
        int length = x.Length;
        long position = 0;
        int index = 1;
        while (position + 24 <= length)
        {
            x.Seek((int)position);
            uint next = x.U32();
            uint nameLength = x.U32();
            x.Skip(16);
            // A zero-length name or one longer than the remaining bytes ends the listing. Entries
            // are numbered "1", "2" and so on, with no count limit.
            if (nameLength == 0 || nameLength > x.Remaining)
            {
                break;
            }

            Add(Dec(index), x.Utf16((int)nameLength));
            index++;
            // A zero next offset marks the last entry; otherwise position only grows, so the loop
            // always ends.
            if (next == 0)
            {
                break;
            }

            position += next;
        }
    }

    private void FileSystemSetInformation(int sub, ref ProcmonPmlSpanReader d)
    {
        int pointer = _pointerSize;
        // Set-information data is read from the detail reader after the path body, not from the
        // extra data.
        switch (sub)
        {
            case 4: // FileBasicInformation
                if (d.Remaining >= (4 * sizeof(long)) + sizeof(uint))
                {
                    long creationTime = d.S64();
                    long lastAccessTime = d.S64();
                    long lastWriteTime = d.S64();
                    long changeTime = d.S64();
                    uint attributes = d.U32();
                    Add("CreationTime", SetTime(creationTime));
                    Add("LastAccessTime", SetTime(lastAccessTime));
                    Add("LastWriteTime", SetTime(lastWriteTime));
                    Add("ChangeTime", SetTime(changeTime));
                    Add("FileAttributes", AttributesText(attributes));
                }

                break;
            case 13: // FileDispositionInformation
                if (d.Remaining >= 1)
                {
                    Add("Delete", Bool(d.U8() != 0));
                }

                break;
            case 19: // FileAllocationInformation
            case 20: // FileEndOfFileInformation
            case 39: // FileValidDataLengthInformation
                string offsetName = sub == 19 ? "AllocationSize" : sub == 20 ? "EndOfFile" : "ValidDataLength";
                if (d.Remaining >= sizeof(long))
                {
                    Add(offsetName, Commas(d.S64()));
                }

                break;
            case 64: // FileDispositionInformationEx
                if (d.Remaining >= sizeof(uint))
                {
                    string flags = ProcmonPmlNames.MaskString(d.U32(), ProcmonPmlNames.DispositionFlags, ", ");
                    // An empty flag set prints this fixed name instead of an empty value.
                    Add("Flags", flags.Length > 0 ? flags : "FILE_DISPOSITION_DO_NOT_DELETE");
                }

                break;
            case 10: // FileRenameInformation
            case 11: // FileLinkInformation
            case 65: // FileRenameInformationEx
            case 66: // FileLinkInformationEx
                // The record starts with a flags DWORD, and the name length sits two pointers from
                // its start (+16 with 8-byte pointers, +8 with 4-byte). The name follows
                // immediately after.
                if (d.Remaining < sizeof(uint) + (2 * pointer))
                {
                    break;
                }

                int recordStart = d.Position;
                uint recordFlags = d.U32();
                if (sub is 10 or 11)
                {
                    // The legacy classes test only the low byte as the replace flag; the Ex
                    // classes name every flag bit.
                    Add("ReplaceIfExists", Bool((recordFlags & 0xFF) != 0));
                }
                else
                {
                    Add("Flags", ProcmonPmlNames.MaskString(recordFlags, ProcmonPmlNames.RenameFlags, ", "));
                }

                d.Seek(recordStart + (2 * pointer));
                uint fileNameLength = d.U32();
                string fileName = d.Utf16((int)Math.Min(fileNameLength, (uint)d.Remaining));
                // The NT "\??\" prefix is removed so the name reads as a plain path.
                if (fileName.StartsWith(@"\??\", StringComparison.Ordinal))
                {
                    fileName = fileName.Substring(@"\??\".Length);
                }

                Add("FileName", fileName);
                break;

            // These classes are recognised but add no items and are not flagged.
            case 23: // FileShortNameInformation
            case 74:
                break;

            default:
                _undecoded = true;
                break;
        }
    }

    /// <summary>
    /// Zero and negative times print as raw numbers, e.g. -1 gives "-1". Positive values go through
    /// DateText.
    /// </summary>
    private string SetTime(long value)
        => value <= 0 ? value.ToString(CultureInfo.InvariantCulture) : DateText((ulong)value);

    private void FileSystemQueryDirectory(ref ProcmonPmlSpanReader d, ProcmonPmlSpanReader pb, ref ProcmonPmlSpanReader x, bool hasExtra)
    {
        // The item count is captured before this helper adds anything, so listing numbers continue
        // from this helper's own items.
        int itemsBeforeList = _itemCount;
        // The filter's string info and body follow the path body in the detail.
        ProcmonPmlStringInfo filterInfo = d.StringInfo();
        string filter = d.DetailString(filterInfo);

        pb.Seek(FltParameters + (2 * _pointerSize));
        uint informationClass = pb.U32();
        string classText = informationClass switch
        {
            1 => "FileDirectoryInformation",
            2 => "FileFullDirectoryInformation",
            3 => "FileBothDirectoryInformation",
            12 => "FileNamesInformation",
            37 => "FileIdBothDirectoryInformation",
            38 => "FileIdFullDirectoryInformation",
            60 => "FileIdExtdDirectoryInformation",
            63 => "FileIdExtdBothDirectoryInformation",
            _ => $"<Unknown: {informationClass}>",
        };
        Add("FileInformationClass", classText);

        if (filter.Length > 0)
        {
            // The filter is appended to the path with a single separating backslash.
            _path = _path.EndsWith('\\') ? _path + filter : _path + "\\" + filter;
            Add("Filter", filter);
        }

        // Only these classes have a listing layout. Others show just the class and filter.
        bool directoryInformation = informationClass is >= 1 and <= 3
            || informationClass == 12
            || informationClass == 37;
        if (!hasExtra || !directoryInformation)
        {
            return;
        }

        int length = x.Length;
        long position = 0;
        // The count starts after the class and filter items: with a filter the first entry is
        // numbered 3, without one it is numbered 2. The cap of 6 applies to this number, so a
        // filtered listing shows at most 4 entries.
        int index = _itemCount - itemsBeforeList + 1;

        // No initial fill-level guard: an empty listing emits the parameter
        // line only. An entry whose 12-byte head runs past the end ends the listing.
        while (position + 12 <= length && index <= DirectoryListMaxItem)
        {
            x.Seek((int)position);
            uint nextOffset = x.U32();
            x.Skip(sizeof(uint));

            uint nameLength;
            if (informationClass == 12)
            {
                // The names class has its name length at entry offset 8.
                nameLength = x.U32();
            }
            else
            {
                // The other classes skip four times and two sizes (48 bytes) and the attributes,
                // which puts the name length at entry offset 60.
                x.Skip((4 * sizeof(long)) + sizeof(long) + sizeof(long));
                x.Skip(sizeof(uint));
                nameLength = x.U32();

                // These classes carry an extended-attribute size before the name.
                if (informationClass is 2 or 3 or 37)
                {
                    x.Skip(sizeof(uint));
                }

                if (informationClass is 3 or 37)
                {
                    // The short-name length byte, a reserved byte and the 24-byte short name
                    // follow; class 37 adds 2 reserved bytes and an 8-byte file id.
                    x.Skip(1 + 1 + 24);
                    if (informationClass == 37)
                    {
                        x.Skip(2 + 8);
                    }
                }
            }

            // A name that runs past the buffer ends the listing without adding an item.
            if (nameLength > x.Remaining)
            {
                break;
            }

            Add(Dec(index), x.Utf16((int)nameLength));
            index++;

            if (nextOffset == 0)
            {
                break;
            }

            position += nextOffset;
        }
    }

    private void FileSystemQueryVolume(int sub, ref ProcmonPmlSpanReader x)
    {
        switch (sub)
        {
            // Volume information has a creation time, serial, label length and supports-objects
            // byte, then one pad byte before the label.
            case 1: // FileFsVolumeInformation
                if (x.Remaining >= sizeof(ulong) + sizeof(uint) + sizeof(uint) + 1 + 1)
                {
                    ulong creationTime = x.U64();
                    uint serialNumber = x.U32();
                    uint labelLength = x.U32();
                    bool supportsObjects = x.U8() != 0;
                    x.Skip(1);
                    string label = x.Utf16((int)Math.Min(labelLength, (uint)x.Remaining));
                    Add("VolumeCreationTime", DateText(creationTime));
                    // The serial is split into two 4-digit uppercase hex halves, e.g. 0x1234ABCD
                    // gives "1234-ABCD".
                    Add("VolumeSerialNumber", FormattableString.Invariant($"{serialNumber >> 16:X4}-{serialNumber & 0xFFFF:X4}"));
                    Add("SupportsObjects", Bool(supportsObjects));
                    Add("VolumeLabel", label);
                }

                break;

            case 3: // FileFsSizeInformation
                if (x.Remaining >= (2 * sizeof(ulong)) + sizeof(uint) + sizeof(uint))
                {
                    ulong totalAllocationUnits = x.U64();
                    ulong availableAllocationUnits = x.U64();
                    uint sectorsPerUnit = x.U32();
                    uint bytesPerSector = x.U32();
                    Add("TotalAllocationUnits", Commas(totalAllocationUnits));
                    Add("AvailableAllocationUnits", Commas(availableAllocationUnits));
                    Add("SectorsPerAllocationUnit", Commas(sectorsPerUnit));
                    Add("BytesPerSector", Commas(bytesPerSector));
                }

                break;

            case 7: // FileFsFullSizeInformation
                if (x.Remaining >= (3 * sizeof(ulong)) + sizeof(uint) + sizeof(uint))
                {
                    ulong total = x.U64();
                    ulong callerAvailable = x.U64();
                    ulong actualAvailable = x.U64();
                    uint sectorsPerUnit = x.U32();
                    uint bytesPerSector = x.U32();
                    Add("TotalAllocationUnits", Commas(total));
                    Add("CallerAvailableAllocationUnits", Commas(callerAvailable));
                    Add("ActualAvailableAllocationUnits", Commas(actualAvailable));
                    Add("SectorsPerAllocationUnit", Commas(sectorsPerUnit));
                    Add("BytesPerSector", Commas(bytesPerSector));
                }

                break;

            case 5: // FileFsAttributeInformation
                // The 12-byte constant serves as the size of the three DWORDs read here.
                if (x.Remaining >= FltParameters)
                {
                    uint attributes = x.U32();
                    uint maximumComponentNameLength = x.U32();
                    uint fileSystemNameLength = x.U32();
                    string attributeText = ProcmonPmlNames.MaskString(attributes, ProcmonPmlNames.FileSystemAttributes, ", ");
                    uint attributeLeftover = ProcmonPmlNames.MaskRemainder(attributes, ProcmonPmlNames.FileSystemAttributes);
                    // Attribute bits without names are appended as hex after the named ones.
                    if (attributeLeftover != 0)
                    {
                        attributeText = attributeText.Length > 0 ? attributeText + ", " + Hex(attributeLeftover) : Hex(attributeLeftover);
                    }

                    Add("FileSystemAttributes", attributeText);
                    Add("MaximumComponentNameLength", Dec(maximumComponentNameLength));
                    Add("FileSystemName", x.Utf16((int)Math.Min(fileSystemNameLength, (uint)x.Remaining)));
                }

                break;
            default:
                // Other volume classes keep the name and path but are flagged.
                _undecoded = true;
                break;
        }
    }

    /// <summary>
    /// Error is null on success. Undecoded tells the caller the layout was not decoded even when no
    /// error occurred.
    /// </summary>
    internal readonly record struct DecodedDetail(string Operation, string Path, string Detail, string? Error, bool Undecoded);

    /// <summary>
    /// Byte offset within the parameter block where the per-call parameters begin. Several size
    /// checks also use it as a plain 12.
    /// </summary>
    private const int FltParameters = 12;
    /// <summary>
    /// The highest number a directory listing entry may take. Because numbering continues after the
    /// class and filter items, fewer than six entries are shown.
    /// </summary>
    private const int DirectoryListMaxItem = 6;
    /// <summary>
    /// The most name/value pairs taken from a network event's trailing strings.
    /// </summary>
    private const int NetworkMaxPairs = 6;
    /// <summary>
    /// 60 seconds × 10,000,000 ticks of 100 ns.
    /// </summary>
    private const long TicksPerMinute = 600_000_000L;

    private readonly int _pointerSize = pointerSize;
    private readonly ProcmonPmlReaderOptions _options = options;
    private readonly IReadOnlyDictionary<UInt128, string> _hosts = hosts;
    private readonly IReadOnlyDictionary<int, string> _ports = ports;
    /// <summary>
    /// Shared across all items of one event and cleared at the start of each Decode call.
    /// </summary>
    private readonly StringBuilder _items = new(256);
    private int _itemCount;
    private string _operation = string.Empty;
    private string _path = string.Empty;
    private bool _undecoded;
    private uint _tid;
    /// <summary>
    /// The order matters: FileSystemCreateFileMapping keeps the first bit it finds set in this
    /// table.
    /// </summary>
    private static readonly (uint Bit, string Token)[] PageProtections =
    [
        (0x02, "PAGE_READONLY"),
        (0x04, "PAGE_READWRITE"),
        (0x08, "PAGE_WRITECOPY"),
        (0x10, "PAGE_EXECUTE"),
        (0x20, "PAGE_EXECUTE_READ"),
        (0x40, "PAGE_EXECUTE_READWRITE"),
    ];
}
