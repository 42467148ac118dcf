using System.IO.Compression;

namespace Garneno.Core.Compression;

/// <summary>What a file's leading bytes say it is. <see cref="None"/> is "not sniffed / not a container".</summary>
public enum SniffedArchiveFormat
{
    None,
    Unknown,
    Zip,
    Gzip,
    Tar,
    SevenZip,
    Rar,
    Bzip2,
    Xz,
    Zstd,
}

/// <summary>
/// The container a file holds once its gzip layers are peeled: the inner format, how many gzip
/// layers wrapped it, and, for an inner compression Garneno does not expand, its name.
/// <c>default</c> is the "not a container" verdict.
/// </summary>
public readonly record struct ContainerSniffResult(SniffedArchiveFormat Format, int GzipLayers, string? CompressionName)
{
    /// <summary>A zip or tar, possibly under gzip layers, that the importer can expand.</summary>
    public bool IsExpandableArchive => ArchiveFormatSniffer.IsExtractable(Format);

    /// <summary>An archive format the in-process backends cannot unpack (7-Zip, RAR).</summary>
    public bool IsUnsupportedArchive => Format is SniffedArchiveFormat.SevenZip or SniffedArchiveFormat.Rar;

    /// <summary>A bzip2, xz or zstd stream, whose contents are not expanded.</summary>
    public bool IsUnsupportedCompression => CompressionName is not null;
}

/// <summary>Identifies archive and compression containers by their magic bytes, never by name.</summary>
public static class ArchiveFormatSniffer
{
    /// <summary>Bytes a classification needs: the tar <c>ustar</c> marker sits at offset 257.</summary>
    public const int HeaderLength = 512;

    /// <summary>Gzip layers peeled before the inner bytes are classified.</summary>
    public const int MaxGzipLayers = 4;

    private const int TarMagicOffset = 257;

    public static SniffedArchiveFormat Classify(ReadOnlySpan<byte> head)
    {
        if (head.IsEmpty)
            return SniffedArchiveFormat.None;
        if (head.StartsWith("PK\x03\x04"u8) || head.StartsWith("PK\x05\x06"u8) || head.StartsWith("PK\x07\x08"u8))
            return SniffedArchiveFormat.Zip;
        if (head.StartsWith((ReadOnlySpan<byte>)[0x1F, 0x8B]))
            return SniffedArchiveFormat.Gzip;
        if (head.StartsWith((ReadOnlySpan<byte>)[0x37, 0x7A, 0xBC, 0xAF, 0x27, 0x1C]))
            return SniffedArchiveFormat.SevenZip;
        if (head.StartsWith("Rar!\x1A\x07"u8))
            return SniffedArchiveFormat.Rar;
        if (head.StartsWith((ReadOnlySpan<byte>)[0xFD, 0x37, 0x7A, 0x58, 0x5A, 0x00]))
            return SniffedArchiveFormat.Xz;
        if (head.StartsWith((ReadOnlySpan<byte>)[0x28, 0xB5, 0x2F, 0xFD]))
            return SniffedArchiveFormat.Zstd;
        if (head.Length >= 4 && head.StartsWith("BZh"u8) && head[3] is >= (byte)'1' and <= (byte)'9')
            return SniffedArchiveFormat.Bzip2;
        if (head.Length >= TarMagicOffset + 5 && head.Slice(TarMagicOffset, 5).SequenceEqual("ustar"u8))
            return SniffedArchiveFormat.Tar;
        return SniffedArchiveFormat.Unknown;
    }

    /// <summary>Whether the importer expands this format itself.</summary>
    public static bool IsExtractable(SniffedArchiveFormat format) => format is SniffedArchiveFormat.Zip or SniffedArchiveFormat.Tar;

    public static string GetDisplayName(SniffedArchiveFormat format) => format switch
    {
        SniffedArchiveFormat.Zip => "zip",
        SniffedArchiveFormat.Gzip => "gzip",
        SniffedArchiveFormat.Tar => "tar",
        SniffedArchiveFormat.SevenZip => "7-Zip",
        SniffedArchiveFormat.Rar => "RAR",
        SniffedArchiveFormat.Bzip2 => "bzip2",
        SniffedArchiveFormat.Xz => "xz",
        SniffedArchiveFormat.Zstd => "zstd",
        SniffedArchiveFormat.None => "none",
        _ => "unknown",
    };

    /// <summary>Classifies the file's head.</summary>
    public static async Task<SniffedArchiveFormat> SniffAsync(string path, CancellationToken ct)
    {
        await using var file = OpenShared(path);
        var head = new byte[HeaderLength];
        int read = await file.ReadAtLeastAsync(head, head.Length, throwOnEndOfStream: false, ct).ConfigureAwait(false);
        return Classify(head.AsSpan(0, read));
    }

    /// <summary>
    /// Peels up to <see cref="MaxGzipLayers"/> gzip layers and classifies what is inside; a plain
    /// gzip of text (or any file that is no container) gives <c>default</c>.
    /// </summary>
    public static async Task<ContainerSniffResult> SniffContainerAsync(string path, CancellationToken ct)
    {
        Stream stream = OpenShared(path);
        try
        {
            var head = new byte[HeaderLength];
            int layers = 0;
            while (true)
            {
                int read = await stream.ReadAtLeastAsync(head, head.Length, throwOnEndOfStream: false, ct).ConfigureAwait(false);
                var format = Classify(head.AsSpan(0, read));
                if (format == SniffedArchiveFormat.Gzip && layers < MaxGzipLayers)
                {
                    // Re-read this layer from its start through a decompressor.
                    stream = await ReopenThroughGzipAsync(path, layers + 1, stream).ConfigureAwait(false);
                    layers++;
                    continue;
                }

                return format switch
                {
                    SniffedArchiveFormat.Zip or SniffedArchiveFormat.Tar or SniffedArchiveFormat.SevenZip or SniffedArchiveFormat.Rar
                        => new ContainerSniffResult(format, layers, null),
                    SniffedArchiveFormat.Bzip2 or SniffedArchiveFormat.Xz or SniffedArchiveFormat.Zstd
                        => new ContainerSniffResult(format, layers, GetDisplayName(format)),
                    _ => default,
                };
            }
        }
        finally
        {
            await stream.DisposeAsync().ConfigureAwait(false);
        }
    }

    private static async Task<Stream> ReopenThroughGzipAsync(string path, int layers, Stream previous)
    {
        await previous.DisposeAsync().ConfigureAwait(false);
        Stream stream = OpenShared(path);
        for (int i = 0; i < layers; i++)
            stream = new GZipStream(stream, CompressionMode.Decompress, leaveOpen: false);
        return stream;
    }

    private static FileStream OpenShared(string path) =>
        new(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, HeaderLength, FileOptions.Asynchronous);
}
