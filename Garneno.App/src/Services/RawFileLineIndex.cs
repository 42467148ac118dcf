using System.Buffers;
using Garneno.Core.EncodingDetection;

namespace Garneno.App.Services;

/// <summary>
/// Scan-only line index over a plain-text file. Unlike upstream's PWA, this desktop
/// port stores only a compact segment table — each segment is an offset, a length,
/// a line number and a continuation flag — and defers all decoding and line
/// materialisation to the view's visible range. Build runs on a background task,
/// publishes progress in coarse chunks, and can be cancelled.
/// </summary>
public sealed class RawFileLineIndex
{
    /// <summary>Lines longer than this are split into continuation segments (memory bound).</summary>
    public const long MaxSegmentByteLength = 1024 * 1024;
    internal const int CancellationCheckInterval = 8192;
    internal const int PublishChunkSize = 131_072;

    private const int ScanBufferSize = 64 * 1024;
    private long _publishedCount;

    // Entries are immutable once created and only appended under _lock, so whatever the
    // build task has appended so far is a complete, stable prefix — _publishedCount only
    // marks how much of it is visible.
    private readonly List<RawFileLineSegment> _segments = new();
    private readonly Lock _lock = new();

    private RawFileLineIndex(string filePath, System.Text.Encoding encoding, int bomLength)
    {
        FilePath = filePath;
        Encoding = encoding;
        BomLength = bomLength;
    }

    /// <summary>Path of the indexed file.</summary>
    public string FilePath { get; }

    /// <summary>Encoding detected from the file's head (see <see cref="EncodingDetector"/>).</summary>
    public System.Text.Encoding Encoding { get; }

    /// <summary>BOM length in bytes (0 when the file has none) — excluded from segment 0.</summary>
    public int BomLength { get; }

    /// <summary>Segments indexed so far (monotonically non-decreasing during a build).</summary>
    public long Count => Interlocked.Read(ref _publishedCount);

    /// <summary>Final logical line count; only meaningful once the build has completed.</summary>
    public long LineCount { get; private set; }

    /// <summary>
    /// Detects the encoding from the file's first few KiB and prepares an (unbuilt) index.
    /// Synchronous and cheap — returns as soon as the header read and detection are done.
    /// </summary>
    public static RawFileLineIndex Create(string filePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);
        var head = new byte[4096];
        int read;
        using (var probe = OpenShared(filePath))
        {
            // A single Read may return fewer than 4096 bytes; detection then runs on whatever was
            // returned, an empty span for an empty file.
            read = probe.Read(head, 0, head.Length);
        }

        var encoding = EncodingDetector.DetectFromBytes(head.AsSpan(0, read));
        int bomLength = DetectBomLength(head.AsSpan(0, read), encoding);
        return new RawFileLineIndex(filePath, encoding, bomLength);
    }

    /// <summary>Segment <paramref name="index"/> (0-based) of the indexed file.</summary>
    /// <exception cref="ArgumentOutOfRangeException">Index below zero or at/past <see cref="Count"/>.</exception>
    public RawFileLineSegment GetSegment(long index)
    {
        using (_lock.EnterScope())
        {
            ArgumentOutOfRangeException.ThrowIfNegative(index);
            ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(index, _publishedCount);
            // The list index is an int, so this cast limits the index to int.MaxValue segments.
            return _segments[(int)index];
        }
    }

    /// <summary>
    /// Streams the file once, sequentially, from a background task. Reports the number of
    /// materialised segments after each coarse chunk (<see cref="PublishChunkSize"/> segments)
    /// and once more at the end (<see cref="LineCount"/> is final by then). The file is
    /// opened read-only with FileShare.ReadWrite|Delete — external appenders keep writing
    /// and the file can be renamed/deleted mid-scan. Cancellation aborts promptly.
    /// </summary>
    public Task BuildAsync(IProgress<long>? progress, CancellationToken ct)
    {
        return Task.Run(() => BuildCore(progress, ct), ct);
    }

    private void BuildCore(IProgress<long>? progress, CancellationToken ct)
    {
        using var stream = OpenShared(FilePath);

        // UTF-16 has 2-byte units. Nothing in our supported set is a surrogate producer
        // other than UTF-16, so we scan units of fixed size and compare for the newline
        // sentinel on that granularity.
        int unit = IsUtf16(Encoding) ? 2 : 1;
        bool bigEndian = Equals(Encoding, System.Text.Encoding.BigEndianUnicode);

        var buffer = new byte[ScanBufferSize];
        long readOffset = BomLength;   // never recorded as a segment start or in length
        long segmentStart = BomLength;
        long lineNumber = 1;
        bool continuation = false;
        bool pendingCr = false;            // Between the '\r' sentinel and a possible '\n'.
        int publishedSinceChunk = 0;
        long iteration = 0;
        byte prevUnitLastByte = 0;

        stream.Seek(BomLength, SeekOrigin.Begin);
        int leftover = 0;  // Bytes carried over from a previous read that could not form
                           // a complete unit — stays at the buffer's tail.
        int bytesInBuffer;
        while ((bytesInBuffer = stream.Read(buffer, leftover, buffer.Length - leftover)) > 0)
        {
            ct.ThrowIfCancellationRequested();
            int end = leftover + bytesInBuffer;
            // With UTF-16 and 5 bytes in the buffer, scanLimit is 4; the odd byte moves to the
            // buffer head and joins the next read.
            int scanLimit = end - (end % unit);   // may hide a split unit at its tail

            int i = 0;
            while (i < scanLimit)
            {
                int nextUnit = unit == 1
                    ? (buffer[i])
                    : ReadUtf16Unit(buffer, i, bigEndian);

                if (nextUnit == (int)'\n')
                {
                    // When a "\r" came just before this "\n", the segment end backs off one unit
                    // so CRLF lines exclude the "\r" from their length.
                    long segEnd = pendingCr ? readOffset - unit : readOffset;
                    // Math.Max keeps the length at 0 if the start already moved past the end, e.g.
                    // right after a continuation split that landed on the "\r".
                    AppendSegment(segmentStart, Math.Max(0, segEnd - segmentStart), lineNumber, continuation);
                    publishedSinceChunk++;
                    // The next line starts after the "\n" unit; with unit 2 a newline at offset 10
                    // starts the next segment at 12.
                    segmentStart = readOffset + unit;
                    lineNumber++;
                    continuation = false;
                }

                // Set after the newline check so a lone "\r" does not end a line; only a following
                // "\n" consumes it.
                pendingCr = nextUnit == (int)'\r';
                readOffset += unit;

                // Continuation segments: a very long line (no newlines in hundreds of MB)
                // never allocates a segment larger than MaxSegmentByteLength. Splitting
                // never happens at a newline sentinel, and for UTF-8 we split at a byte
                // that begins a new UTF-8 unit (never mid-codepoint).
                if (readOffset - segmentStart >= MaxSegmentByteLength && nextUnit != (int)'\n')
                {
                    long split = FindSafeSplit(buffer, i, unit, bigEndian, readOffset, prevUnitLastByte);
                    // A split at or before segmentStart would emit an empty or negative segment,
                    // so it is skipped and retried on the next unit.
                    if (split > segmentStart)
                    {
                        AppendSegment(segmentStart, split - segmentStart, lineNumber, continuation);
                        publishedSinceChunk++;
                        segmentStart = split;
                        continuation = true;
                    }
                }

                // Kept for FindSafeSplit, which reads it when the walk back steps one byte before
                // the current buffer start.
                prevUnitLastByte = buffer[i + unit - 1];

                if (publishedSinceChunk >= PublishChunkSize)
                {
                    Publish(progress);
                    publishedSinceChunk = 0;
                }

                // Checking every 8192 units rather than every unit keeps the token check out of
                // the inner loop while still reacting within one buffer.
                if (++iteration % CancellationCheckInterval == 0)
                {
                    ct.ThrowIfCancellationRequested();
                }

                i += unit;
            }

            // Carry over any incomplete tail inside the buffer. The scan always consumes
            // whole units, so this is either 0 or < unit.
            leftover = end - scanLimit;
            if (leftover > 0)
            {
                Buffer.BlockCopy(buffer, scanLimit, buffer, 0, leftover);
            }
        }

        // Anything left in the leftover ghost is not a valid UTF-16 unit at EOF — emit
        // it verbatim to preserve its bytes.
        readOffset += leftover;

        // Final tail segment: whatever we haven't emitted yet (nothing when the file
        // ends with a newline).
        if (segmentStart < readOffset)
        {
            long finalEnd = pendingCr ? readOffset - unit : readOffset;
            AppendSegment(segmentStart, Math.Max(0, finalEnd - segmentStart), lineNumber, continuation);
        }

        // This final publish makes Count cover every segment, including those since the last full
        // chunk.
        Publish(progress);
    }

    /// <summary>
    /// Finds the byte offset at which to split a long (newline-free) line. For UTF-16
    /// the split backs off so it never falls right after a high surrogate; for UTF-8 it
    /// never falls inside a multi-byte sequence. Other encodings split anywhere.
    /// </summary>
    private long FindSafeSplit(byte[] buffer, int i, int step, bool bigEndian, long pos, byte prevUnitLastByte)
    {
        if (step == 2)
        {
            // Surrogate pair check: if the last unit covers a high surrogate,
            // back off by one so the segment doesn't end in the middle of a pair.
            int lastUnit = bigEndian ? (buffer[i] << 8) | buffer[i + 1] : (buffer[i + 1] << 8) | buffer[i];
            if (lastUnit is >= 0xD800 and <= 0xDBFF)
            {
                // Example: a high surrogate at pos-2..pos would leave its low surrogate in the
                // next segment, so the split moves to pos-2.
                return pos - 2;
            }

            return pos;
        }

        if (!Equals(Encoding, System.Text.Encoding.UTF8))
        {
            return pos;
        }

        // Walk back from the split candidate over UTF-8 continuation bytes. A lead byte
        // (>=0xC0) moves the split right before it; an ASCII byte (<0x80) ends the walk.
        long split = pos;
        // At most 3 continuation bytes follow a UTF-8 lead byte, so looking back 4 bytes is enough
        // to find it.
        for (int back = 0; back <= 3; back++)
        {
            int idx = i - back;
            // Index -1 stands for the last byte of the previous buffer, read from
            // prevUnitLastByte; going further back stops the walk.
            if (idx < -1)
            {
                break;
            }

            byte candidate = idx >= 0 ? buffer[idx] : prevUnitLastByte;
            if ((candidate & 0xC0) == 0x80)
            {
                // Still continuation bytes; record as the best fallback so far.
                split = pos - back - 1;
                continue;
            }

            if (candidate >= 0xC0)
            {
                split = pos - back - 1;
            }

            break;
        }

        return split;
    }

    private void AppendSegment(long offset, long length, long lineNumber, bool continuation)
    {
        using (_lock.EnterScope())
        {
            _segments.Add(new RawFileLineSegment(offset, length, lineNumber, continuation));
            // Each append overwrites LineCount, so after the build it holds the last line number
            // seen, not the number of segments.
            LineCount = lineNumber;
        }
    }

    private void Publish(IProgress<long>? progress)
    {
        long count;
        using (_lock.EnterScope())
        {
            count = _segments.Count;
        }

        // Count is published only after the segments are in the list, so GetSegment never sees a
        // count larger than the list.
        Interlocked.Exchange(ref _publishedCount, count);
        progress?.Report(count);
    }

    private static FileStream OpenShared(string path)
    {
        // ReadWrite|Delete sharing keeps the build working while an external process
        // (e.g. a service appending to the log) writes and while the file is renamed
        // or deleted mid-scan. The buffer size matches our scan chunk (64 KiB).
        return new FileStream(
            path,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read | FileShare.Write | FileShare.Delete,
            ScanBufferSize);
    }

    private static int ReadUtf16Unit(byte[] buffer, int i, bool bigEndian)
    {
        return bigEndian
            ? (buffer[i] << 8) | buffer[i + 1]
            : (buffer[i + 1] << 8) | buffer[i];
    }

    private static bool IsUtf16(System.Text.Encoding encoding)
    {
        return Equals(encoding, System.Text.Encoding.Unicode)
            || Equals(encoding, System.Text.Encoding.BigEndianUnicode);
    }

    private static int DetectBomLength(ReadOnlySpan<byte> head, System.Text.Encoding encoding)
    {
        // The BOM is counted only when it matches the detected encoding, so a BOM-like prefix
        // under another encoding stays inside segment 0.
        if (Equals(encoding, System.Text.Encoding.UTF8)
            && head.Length >= 3
            && head[0] == 0xEF && head[1] == 0xBB && head[2] == 0xBF)
        {
            return 3;
        }

        if (Equals(encoding, System.Text.Encoding.Unicode)
            && head.Length >= 2
            && head[0] == 0xFF && head[1] == 0xFE)
        {
            return 2;
        }

        if (Equals(encoding, System.Text.Encoding.BigEndianUnicode)
            && head.Length >= 2
            && head[0] == 0xFE && head[1] == 0xFF)
        {
            return 2;
        }

        return 0;
    }
}
