namespace Garneno.Core.Parsing;

using System.Buffers.Binary;

/// <summary>
///     A string table inside one .pml region.
/// </summary>
/// <remarks>
///     Each entry is a four-byte offset, after the leading four bytes, to a length-prefixed UTF-16 string in
///     the region. Resolution is lazy and memoised by offset, so an entry that is never asked for is never
///     decoded.
/// </remarks>
internal sealed class ProcmonPmlStringTable {
    private readonly byte[] _region;
    private readonly Dictionary<uint, string?> _byOffset = [];
    private readonly HashSet<uint> _unreadable = [];
    private long _budget;

    internal ProcmonPmlStringTable(byte[] region, uint count) {
        _region = region;
        _budget = region.Length;
        Count = count;
    }

    /// <summary>
    ///     A table naming nothing; resolves every index to an empty string, as an absent table should.
    /// </summary>
    public static ProcmonPmlStringTable Empty { get; } = new([], 0);

    /// <summary>
    ///     Strings the file declares.
    /// </summary>
    public uint Count { get; }

    /// <summary>
    ///     Indices whose strings could not be recovered.
    /// </summary>
    public long UnreadableEntries => _unreadable.Count;

    /// <summary>
    ///     The string at <paramref name="index" />, or empty when the index is past the table or its bytes
    ///     will not decode.
    /// </summary>
    public string this[uint index] {
        get {
            if (index >= Count) {
                return string.Empty;
            }
            // The first four bytes of the region precede the offsets, so entry 2 is read from
            // bytes 12 to 15.
            uint relative = BinaryPrimitives.ReadUInt32LittleEndian(_region.AsSpan(4 + (4 * (int)index), 4));
            string? value;
            // Failed decodes are cached as null too, so a bad offset is tried only once however
            // often it is asked for.
            if (!_byOffset.TryGetValue(relative, out value)) {
                value = Decode(relative);
                _byOffset[relative] = value;
            }
            if (value is null) {
                // Unreadable is counted per index, so two indices that share one bad offset both
                // count.
                _unreadable.Add(index);
                return string.Empty;
            }
            return value;
        }
    }

    private string? Decode(uint relative) {
        // Doing the check in long arithmetic stops a region shorter than four bytes from wrapping
        // around to a large unsigned bound.
        if (relative > _region.Length - 4L) {
            return null;
        }
        uint length = BinaryPrimitives.ReadUInt32LittleEndian(_region.AsSpan((int)relative, 4));
        // The total bytes decoded are capped at the region's size, so bogus lengths cannot multiply the work.
        if (length > _region.Length - relative - 4L || length > _budget) {
            return null;
        }
        // The budget only shrinks, so once it is spent any later string that is not cached
        // resolves to empty, even a valid one.
        _budget -= (long)length;
        return ProcmonPmlSpanReader.DecodeUtf16(_region.AsSpan((int)relative + 4, (int)length));
    }
}
