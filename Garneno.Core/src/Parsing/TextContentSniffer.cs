using System.Text;
using Garneno.Core.EncodingDetection;

namespace Garneno.Core.Parsing;

/// <summary>
/// Cheap "is this file even text?" check.
///
/// The head sample is checked in this order:
/// 1. A leading executable image magic means binary (<see cref="IsExecutableImageMagic"/>).
/// 2. A head detected as UTF-16 (<see cref="EncodingDetector"/>) is text, even
///    though it contains NUL bytes.
/// 3. Otherwise any NUL byte means binary.
/// </summary>
public static class TextContentSniffer
{
    /// <summary>
    /// Size of the file head sampled for the probably-binary heuristic.
    /// </summary>
    public const int HeadSampleBytes = 4096;

    /// <summary>
    /// Whether <paramref name="head"/> — at most
    /// <see cref="HeadSampleBytes"/> of the file, sampled by the caller —
    /// looks like text rather than a binary artifact.
    /// </summary>
    public static bool IsProbablyText(ReadOnlySpan<byte> head)
    {
        if (head.IsEmpty)
        {
            // An empty head (an empty file) counts as text, so empty logs are still opened.
            return true;
        }

        // Checked before encoding detection so an executable whose bytes resemble UTF-16 still
        // counts as binary.
        if (IsExecutableImageMagic(head))
        {
            return false;
        }

        var detected = EncodingDetector.DetectFromBytes(head);
        if (IsUtf16(detected))
        {
            return true;
        }

        // Reached only for non-UTF-16 heads, where a single NUL anywhere in the sample means
        // binary.
        return head.IndexOf((byte)0x00) < 0;
    }

    /// <summary>
    /// ELF, PE/DOS and Mach-O leading bytes: executable/object artifacts
    /// that must never resolve as text regardless of what else is in the
    /// head sample.
    /// </summary>
    internal static bool IsExecutableImageMagic(ReadOnlySpan<byte> head)
    {
        if (head.Length >= 4)
        {
            // ELF.
            if (head[0] == 0x7F && head[1] == 0x45 && head[2] == 0x4C && head[3] == 0x46)
            {
                return true;
            }

            // Fat/universal Mach-O.
            uint fatMagic = ((uint)head[0] << 24) | ((uint)head[1] << 16) | ((uint)head[2] << 8) | head[3];
            // The same value also begins Java class files, so those are treated as binary too.
            if (fatMagic is 0xCAFEBABE)
            {
                return true;
            }

            // Thin Mach-O (either byte order).
            uint machMagic = ((uint)head[0] << 24) | ((uint)head[1] << 16) | ((uint)head[2] << 8) | head[3];
            if (machMagic is 0xFEEDFACE or 0xFEEDFACF or 0xCEFAEDFE or 0xCFFAEDFE)
            {
                return true;
            }
        }

        // DOS / PE image ("MZ").
        return head.Length >= 64 && head[0] == (byte)'M' && head[1] == (byte)'Z';
    }

    /// <summary>
    /// Whether <paramref name="encoding"/> is UTF-16 in either byte order.
    /// </summary>
    internal static bool IsUtf16(Encoding encoding)
    {
        // 1200 is UTF-16 little-endian and 1201 is big-endian.
        return encoding.CodePage is 1200 or 1201;
    }
}
