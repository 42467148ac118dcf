using System.Buffers.Binary;

namespace Garneno.WindowsDump;

/// <summary>Reads a file's header to tell whether, and what kind of, Windows dump it is.</summary>
public static class DumpFileProbe
{
    private const int HeaderBytes = 8;

    /// <summary>"MDMP" opens a user-mode minidump; "PAGEDUMP"/"PAGEDU64" a kernel dump.</summary>
    public static DumpKind ClassifyHeader(ReadOnlySpan<byte> header)
    {
        if (header.Length >= 4 && BinaryPrimitives.ReadUInt32LittleEndian(header) == 0x504D444D)
        {
            return DumpKind.UserModeMinidump;
        }

        if (header.Length >= 8 && header[..4].SequenceEqual("PAGE"u8)
            && (header[4..8].SequenceEqual("DUMP"u8) || header[4..8].SequenceEqual("DU64"u8)))
        {
            return DumpKind.WindowsKernelDump;
        }

        return DumpKind.Unknown;
    }

    /// <summary>
    /// Describes a browsed file: a kernel-dump header counts as a kernel-memory dump and anything
    /// else as a user-mode app dump. Returns null when the file can't be read.
    /// </summary>
    public static async Task<DumpFileInfo?> ProbeAsync(string path, CancellationToken ct = default)
    {
        try
        {
            var info = new FileInfo(path);
            var header = new byte[HeaderBytes];
            int read;
            await using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, HeaderBytes, useAsync: true))
            {
                read = await stream.ReadAtLeastAsync(header, HeaderBytes, throwOnEndOfStream: false, ct).ConfigureAwait(false);
            }

            var kind = ClassifyHeader(header.AsSpan(0, read)) == DumpKind.WindowsKernelDump
                ? DumpKind.KernelMemory
                : DumpKind.AppCrashDump;
            return new DumpFileInfo(info.FullName, kind, info.Length, new DateTimeOffset(info.LastWriteTimeUtc, TimeSpan.Zero));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}
