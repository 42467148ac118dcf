namespace Garneno.Core.Parsing;

using System.Buffers.Binary;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;

/// <summary>
///     A bounds-checked reader over one log structure that Process Monitor handed us wholesale.
/// </summary>
/// <remarks>
///     A .pml file is a pile of fixed-layout structures — length-prefixed strings, little-endian
///     integers, REG_MULTI_SZ lists — and a damaged file can hold one whose inner length claims
///     more bytes than the structure holds. Every read here first checks that the reader still has room for
///     it and throws <see cref="ProcmonPmlDecodeException" /> when it does not, so the caller can abandon
///     that one record.
/// </remarks>
[StructLayout(LayoutKind.Auto)]
internal ref struct ProcmonPmlSpanReader {
    private readonly ReadOnlySpan<byte> _buffer;
    private int _position;

    public ProcmonPmlSpanReader(ReadOnlySpan<byte> buffer) {
        _buffer = buffer;
        _position = 0;
    }

    /// <summary>
    ///     Absolute position in the structure, for callers that interleave these reads with their own seeking.
    /// </summary>
    public readonly int Position => _position;

    /// <summary>
    ///     Total length of the structure being read.
    /// </summary>
    public readonly int Length => _buffer.Length;

    /// <summary>
    ///     Bytes still readable; linear readers walk this down to zero.
    /// </summary>
    public readonly int Remaining => _buffer.Length - _position;

    /// <summary>
    ///     Moves to an absolute position, which may lie anywhere in the structure including its end.
    /// </summary>
    public void Seek(int offset) {
        if (offset < 0 || offset > _buffer.Length) {
            throw new ProcmonPmlDecodeException(string.Create(CultureInfo.InvariantCulture,
                $"seek to +{offset} outside a {_buffer.Length}-byte structure"));
        }
        _position = offset;
    }

    /// <summary>
    ///     Advances past bytes a caller has no interpretation for.
    /// </summary>
    public void Skip(int count) {
        Need(count);
        // Need has already proved count fits, so the position never passes the end.
        _position = _position + count;
    }

    /// <summary>
    ///     Next byte.
    /// </summary>
    public byte U8() {
        Need(1);
        return _buffer[_position++];
    }

    /// <summary>
    ///     Next little-endian unsigned 16-bit integer.
    /// </summary>
    public ushort U16() => BinaryPrimitives.ReadUInt16LittleEndian(Take(2));

    /// <summary>
    ///     Next little-endian unsigned 32-bit integer.
    /// </summary>
    public uint U32() => BinaryPrimitives.ReadUInt32LittleEndian(Take(4));

    /// <summary>
    ///     Next little-endian unsigned 64-bit integer.
    /// </summary>
    public ulong U64() => BinaryPrimitives.ReadUInt64LittleEndian(Take(8));

    /// <summary>
    ///     Next little-endian signed 64-bit integer.
    /// </summary>
    public long S64() => BinaryPrimitives.ReadInt64LittleEndian(Take(8));

    /// <summary>
    ///     Next native-width address: eight bytes when <paramref name="pointerSize" /> is 8, four otherwise.
    /// </summary>
    public ulong Pointer(int pointerSize) => pointerSize == 8 ? U64() : U32();

    /// <summary>
    ///     The next <paramref name="count" />-bounded byte run, as a view rather than a copy.
    /// </summary>
    public ReadOnlySpan<byte> Bytes(int count) => Take(count);

    /// <summary>
    ///     The next <paramref name="byteCount" /> bytes as UTF-16, cut at the first NUL.
    /// </summary>
    public string Utf16(int byteCount) => DecodeUtf16(Take(byteCount));

    /// <summary>
    ///     Latin-1, which maps every byte to its code point rather than reading UTF-8's continuation rules.
    /// </summary>
    public string Latin1(int byteCount) => Encoding.Latin1.GetString(Take(byteCount));

    /// <summary>
    ///     Reads a detail-field string's encoding packing, leaving the caller to decode the body.
    /// </summary>
    public ProcmonPmlStringInfo StringInfo() {
        ushort packed = U16();
        // The top bit selects Latin-1 and the low 15 bits are the character count, e.g. 0x8005 is
        // five Latin-1 bytes and 0x0005 is ten UTF-16 bytes.
        return new((packed & 0x8000) != 0, packed & 0x7FFF);
    }

    /// <summary>
    ///     Decodes a string in the encoding its packed header names.
    /// </summary>
    public string DetailString(ProcmonPmlStringInfo info) =>
        info.IsAscii ? Latin1(info.Count) : Utf16(info.Count * 2);

    /// <summary>
    ///     REG_MULTI_SZ — UTF-16 strings laid end to end, closed by an empty string, further clipped to
    ///     <paramref name="maxBytes" /> and whatever the structure still holds.
    /// </summary>
    public List<string> MultiString(int maxBytes) {
        // A negative maxBytes, or one larger than what is left, means read to the end of the
        // structure; otherwise stop maxBytes past the start, e.g. position 10 and maxBytes 6 gives
        // limit 16.
        int limit = maxBytes < 0 || maxBytes > _buffer.Length - _position
            ? _buffer.Length
            : _position + maxBytes;
        List<string> values = [];
        int start = _position;
        bool previousEmpty = false;

        // Stepping in two-byte units ignores a trailing odd byte, so a truncated final character
        // is never read.
        while (_position + 2 <= limit) {
            bool empty = _buffer[_position] == 0 && _buffer[_position + 1] == 0;
            _position = _position + 2;

            // A NUL unit ends the current string; a second NUL straight after it is the list's
            // terminator, so the loop stops there.
            if (empty) {
                if (previousEmpty) {
                    break;
                }
                previousEmpty = true;
                // The slice drops the NUL just consumed, so each stored string holds only its
                // characters.
                values.Add(Encoding.Unicode.GetString(_buffer[start..(_position - 2)]));
                start = _position;
            } else {
                previousEmpty = false;
            }
        }

        // A last string that ran into the limit without a NUL is still kept, clipped to the limit.
        if (!previousEmpty && _position > start) {
            int end = Math.Min(_position, limit);
            if (end > start) {
                values.Add(Encoding.Unicode.GetString(_buffer[start..end]));
            }
        }

        // With a byte budget, the reader always ends at the limit even after an early terminator,
        // so the next field starts where the caller expects.
        if (maxBytes >= 0) {
            _position = Math.Max(_position, limit);
        }

        return values;
    }

    /// <summary>
    ///     Decodes the UTF-16 bytes preceding the first embedded NUL.
    /// </summary>
    internal static string DecodeUtf16(scoped ReadOnlySpan<byte> bytes) {
        // Masking off the low bit drops an odd trailing byte, so a length of 7 decodes only the
        // first 6 bytes.
        int end = bytes.Length & ~1;
        for (int index = 0; index < end; index = index + 2) {
            if (bytes[index] == 0 && bytes[index + 1] == 0) {
                end = index;
                break;
            }
        }
        return end == 0 ? string.Empty : Encoding.Unicode.GetString(bytes[..end]);
    }

    private ReadOnlySpan<byte> Take(int count) {
        Need(count);
        ReadOnlySpan<byte> slice = _buffer.Slice(_position, count);
        _position = _position + count;
        return slice;
    }

    private readonly void Need(int count) {
        // Comparing against the room left rather than adding count to position keeps a huge count
        // from overflowing past the check.
        if (count < 0 || count > _buffer.Length - _position) {
            throw new ProcmonPmlDecodeException(string.Create(CultureInfo.InvariantCulture,
                $"read of {count} bytes at +{_position} runs past the end of a {_buffer.Length}-byte structure"));
        }
    }
}
