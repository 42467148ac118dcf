using System.Text;
using Garneno.Core.Compression;

namespace Garneno.Core.EncodingDetection;

/// <summary>
/// Detects the text encoding of a log from its (decompressed) head: a byte order mark first,
/// then the NUL pattern of BOM-less UTF-16, then UTF-8 validity, else Latin-1.
/// </summary>
public static class EncodingDetector
{
    /// <summary>Bytes of the head sampled for detection.</summary>
    public const int SampleBytes = 4096;

    /// <summary>Detects the encoding of the file at <paramref name="path"/>, through its compression.</summary>
    public static Encoding DetectEncoding(string path)
    {
        var head = new byte[SampleBytes];
        int read = 0;
        using (var stream = DecompressionHelper.OpenDecompressedStream(path))
        {
            int n;
            while (read < head.Length && (n = stream.Read(head, read, head.Length - read)) > 0)
                read += n;
        }

        return DetectFromBytes(head.AsSpan(0, read));
    }

    /// <summary>Detects the encoding of a head sample.</summary>
    public static Encoding DetectFromBytes(ReadOnlySpan<byte> head)
    {
        if (head.StartsWith((ReadOnlySpan<byte>)[0xEF, 0xBB, 0xBF]))
            return Encoding.UTF8;
        if (head.StartsWith((ReadOnlySpan<byte>)[0xFF, 0xFE, 0x00, 0x00]))
            return Encoding.UTF32;
        if (head.StartsWith((ReadOnlySpan<byte>)[0xFF, 0xFE]))
            return Encoding.Unicode;
        if (head.StartsWith((ReadOnlySpan<byte>)[0xFE, 0xFF]))
            return Encoding.BigEndianUnicode;

        // BOM-less UTF-16: ASCII-range text leaves a NUL in every other byte.
        int pairs = head.Length / 2, evenNuls = 0, oddNuls = 0;
        for (int i = 0; i + 1 < head.Length; i += 2)
        {
            if (head[i] == 0) evenNuls++;
            if (head[i + 1] == 0) oddNuls++;
        }

        if (pairs >= 2)
        {
            if (oddNuls * 10 >= pairs * 4 && evenNuls * 10 < pairs)
                return Encoding.Unicode;
            if (evenNuls * 10 >= pairs * 4 && oddNuls * 10 < pairs)
                return Encoding.BigEndianUnicode;
        }

        return IsUtf8(head) ? Encoding.UTF8 : Encoding.Latin1;
    }

    /// <summary>Whether the sample is valid UTF-8; a sequence cut off at the sample's end counts as valid.</summary>
    private static bool IsUtf8(ReadOnlySpan<byte> head)
    {
        int i = 0;
        while (i < head.Length)
        {
            byte b = head[i];
            int follow = b < 0x80 ? 0 : (b & 0xE0) == 0xC0 ? 1 : (b & 0xF0) == 0xE0 ? 2 : (b & 0xF8) == 0xF0 ? 3 : -1;
            if (follow < 0 || (follow == 1 && b < 0xC2))
                return false;
            for (int k = 1; k <= follow; k++)
            {
                if (i + k >= head.Length)
                    return true;
                if ((head[i + k] & 0xC0) != 0x80)
                    return false;
            }

            i += follow + 1;
        }

        return true;
    }
}
