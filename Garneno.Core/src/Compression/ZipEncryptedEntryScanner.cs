using System.Buffers.Binary;
using System.Text;

namespace Garneno.Core.Compression;

/// <summary>
/// Lists the encrypted entries of a zip by reading its central directory (general-purpose flag
/// bit 0), which <see cref="System.IO.Compression.ZipArchive"/> does not expose.
/// </summary>
public static class ZipEncryptedEntryScanner
{
    private const uint EndOfCentralDirectorySignature = 0x06054b50;
    private const uint Zip64LocatorSignature = 0x07064b50;
    private const uint CentralHeaderSignature = 0x02014b50;
    private const int EndRecordLength = 22;
    private const int MaxCommentLength = 65535;

    /// <summary>The full names of the encrypted entries; empty for an archive without any or whose directory cannot be read.</summary>
    public static Task<IReadOnlyList<string>> ScanAsync(string zipPath, CancellationToken ct) => Task.Run(() =>
    {
        using var file = new FileStream(zipPath, FileMode.Open, FileAccess.Read, FileShare.Read);
        return (IReadOnlyList<string>)Scan(file, ct);
    }, ct);

    private static List<string> Scan(FileStream file, CancellationToken ct)
    {
        var names = new List<string>();
        if (!TryLocateDirectory(file, out long offset, out long size))
            return names;

        var directory = new byte[(int)Math.Min(size, int.MaxValue)];
        file.Position = offset;
        file.ReadExactly(directory);
        int at = 0;
        while (at + 46 <= directory.Length && BinaryPrimitives.ReadUInt32LittleEndian(directory.AsSpan(at)) == CentralHeaderSignature)
        {
            ct.ThrowIfCancellationRequested();
            ushort flags = BinaryPrimitives.ReadUInt16LittleEndian(directory.AsSpan(at + 8));
            int nameLength = BinaryPrimitives.ReadUInt16LittleEndian(directory.AsSpan(at + 28));
            int extraLength = BinaryPrimitives.ReadUInt16LittleEndian(directory.AsSpan(at + 30));
            int commentLength = BinaryPrimitives.ReadUInt16LittleEndian(directory.AsSpan(at + 32));
            if (at + 46 + nameLength > directory.Length)
                break;
            if ((flags & 1) != 0)
                names.Add(Encoding.UTF8.GetString(directory, at + 46, nameLength));
            at += 46 + nameLength + extraLength + commentLength;
        }

        return names;
    }

    /// <summary>Finds the central directory through the end record (and its zip64 form when the offsets overflow).</summary>
    private static bool TryLocateDirectory(FileStream file, out long offset, out long size)
    {
        offset = size = 0;
        long length = file.Length;
        if (length < EndRecordLength)
            return false;
        int tailLength = (int)Math.Min(length, EndRecordLength + MaxCommentLength);
        var tail = new byte[tailLength];
        file.Position = length - tailLength;
        file.ReadExactly(tail);
        for (int i = tailLength - EndRecordLength; i >= 0; i--)
        {
            if (BinaryPrimitives.ReadUInt32LittleEndian(tail.AsSpan(i)) != EndOfCentralDirectorySignature)
                continue;
            size = BinaryPrimitives.ReadUInt32LittleEndian(tail.AsSpan(i + 12));
            offset = BinaryPrimitives.ReadUInt32LittleEndian(tail.AsSpan(i + 16));
            if (offset == uint.MaxValue && i >= 20
                && BinaryPrimitives.ReadUInt32LittleEndian(tail.AsSpan(i - 20)) == Zip64LocatorSignature)
            {
                // The zip64 end record holds the 64-bit size (offset 40) and start (offset 48).
                long zip64End = (long)BinaryPrimitives.ReadUInt64LittleEndian(tail.AsSpan(i - 20 + 8));
                var record = new byte[56];
                file.Position = zip64End;
                file.ReadExactly(record);
                size = (long)BinaryPrimitives.ReadUInt64LittleEndian(record.AsSpan(40));
                offset = (long)BinaryPrimitives.ReadUInt64LittleEndian(record.AsSpan(48));
            }

            return offset + size <= length;
        }

        return false;
    }
}
