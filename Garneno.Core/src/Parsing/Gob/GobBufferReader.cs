using System.Buffers.Binary;
using System.Globalization;

namespace Garneno.Core.Parsing.Gob;

/// <summary>
/// Reads gob's primitive wire encoding (encoding/gob/encoder.go, decode.go) from a byte
/// buffer. Every length-prefixed read is checked against the bytes remaining in the
/// buffer before anything is allocated, so a corrupt or speculative length field cannot
/// trigger an oversized allocation on adversarial input.
/// </summary>
internal ref struct GobBufferReader
{
    private const int MaxUnsignedIntBytes = 8;

    private readonly ReadOnlySpan<byte> _buffer;

    public GobBufferReader(ReadOnlySpan<byte> buffer)
    {
        _buffer = buffer;
    }

    public int Position { get; private set; }

    public readonly int Remaining => _buffer.Length - Position;

    public byte ReadByte()
    {
        if (Position >= _buffer.Length)
        {
            throw new GobDecodeException("gob data ends inside a value");
        }

        return _buffer[Position++];
    }

    /// <summary>encoder.go: encodeUint/decodeUint. ≤ 0x7f stands for itself; otherwise the
    /// first byte is the negated count of following big-endian bytes.</summary>
    public ulong ReadUnsigned()
    {
        byte prefix = ReadByte();
        if (prefix < 0x80)
        {
            return prefix;
        }

        // Prefix bytes 0x80..0xFF encode a negated count: 0xFE means two following bytes, 0xF8
        // means eight.
        int byteCount = 256 - prefix;
        if (byteCount > MaxUnsignedIntBytes)
        {
            throw new GobDecodeException(string.Create(
                CultureInfo.InvariantCulture,
                $"gob unsigned integer claims {byteCount} bytes (max {MaxUnsignedIntBytes})"));
        }

        ulong value = 0;
        for (int index = 0; index < byteCount; index++)
        {
            // Shifting before OR-ing assembles the bytes big-endian; at most eight bytes fit a
            // ulong exactly, so no bits are lost.
            value = (value << 8) | ReadByte();
        }

        return value;
    }

    /// <summary>encoder.go: signed values are zigzag encoded after their unsigned header.</summary>
    public long ReadSigned()
    {
        ulong unsigned = ReadUnsigned();
        // Zigzag: even values map to non-negative, odd to negative, so 4 decodes to 2 and 5
        // decodes to -3.
        return (unsigned & 1) == 0
            ? (long)(unsigned >> 1)
            : ~(long)(unsigned >> 1);
    }

    /// <summary>A count read off the wire, checked against the bytes that physically remain
    /// before being trusted as an allocation size.</summary>
    public int ReadCount(string what, int minBytesPerItem = 1)
    {
        ulong count = ReadUnsigned();
        // Dividing the remaining bytes, rather than multiplying the count, avoids overflow; with
        // 10 bytes left and 2 per item, at most 5 items pass.
        if (count > (ulong)(Remaining / minBytesPerItem))
        {
            throw new GobDecodeException(string.Create(
                CultureInfo.InvariantCulture,
                $"gob {what} count {count} exceeds the {Remaining} bytes remaining in the message"));
        }

        // The cast cannot overflow because the count was just bounded by the remaining byte count,
        // an int.
        return (int)count;
    }

    /// <summary>A length-prefixed opaque byte sequence (decode.go "bytes").</summary>
    public byte[] ReadByteString(string what)
    {
        int length = ReadCount(what);
        // ReadCount has already bounded the length by the remaining bytes, so this slice stays in
        // range.
        byte[] result = _buffer.Slice(Position, length).ToArray();
        Position += length;
        return result;
    }

    /// <summary>encoder.go encodeFloat: a float64 sent as its bits, byte-reversed, then
    /// written as an unsigned.</summary>
    public double ReadFloat()
    {
        // The float's bytes were reversed before sending so small exponents compress into fewer
        // bytes; reversing again restores the IEEE bits.
        ulong reversed = BinaryPrimitives.ReverseEndianness(ReadUnsigned());
        return BitConverter.UInt64BitsToDouble(reversed);
    }

    /// <summary>Returns the next <paramref name="length"/> bytes as a span, advancing
    /// without allocating.</summary>
    public ReadOnlySpan<byte> Slice(int length)
    {
        // Unlike ReadByteString, the length is not checked here; an out-of-range length throws the
        // span's own exception rather than GobDecodeException.
        ReadOnlySpan<byte> slice = _buffer.Slice(Position, length);
        Position += length;
        return slice;
    }
}
