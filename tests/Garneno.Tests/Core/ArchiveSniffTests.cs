using System.Formats.Tar;
using System.IO.Compression;
using System.Text;
using Garneno.Core.Compression;
using Xunit;

namespace Garneno.Tests.Core;

public class ArchiveSniffTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("garneno-sniff-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    private string Zip(string name, params (string Entry, bool Encrypted)[] entries)
    {
        var path = Path.Combine(_dir, name);
        using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
        {
            foreach (var (entry, _) in entries)
            {
                using var writer = new StreamWriter(zip.CreateEntry(entry).Open());
                writer.Write("x");
            }
        }

        // Set general-purpose bit 0 ("encrypted") in the central headers of the chosen entries.
        var bytes = File.ReadAllBytes(path);
        foreach (var (entry, encrypted) in entries.Where(e => e.Encrypted))
        {
            var name8 = Encoding.UTF8.GetBytes(entry);
            for (int i = 0; i + 46 < bytes.Length; i++)
            {
                if (bytes[i] == 'P' && bytes[i + 1] == 'K' && bytes[i + 2] == 1 && bytes[i + 3] == 2
                    && bytes.AsSpan(i + 46, name8.Length).SequenceEqual(name8))
                    bytes[i + 8] |= 1;
            }
        }

        File.WriteAllBytes(path, bytes);
        return path;
    }

    [Fact]
    public async Task SniffsNestedTarGzipByContentNotName()
    {
        var tar = new MemoryStream();
        using (var writer = new TarWriter(tar, leaveOpen: true))
        {
            var entry = new PaxTarEntry(TarEntryType.RegularFile, "a.log") { DataStream = new MemoryStream("line"u8.ToArray()) };
            writer.WriteEntry(entry);
        }

        var path = Path.Combine(_dir, "member.bin");
        await using (var file = File.Create(path))
        await using (var gz = new GZipStream(file, CompressionLevel.Fastest))
            await gz.WriteAsync(tar.ToArray());

        var sniff = await ArchiveFormatSniffer.SniffContainerAsync(path, default);
        Assert.Equal(new ContainerSniffResult(SniffedArchiveFormat.Tar, 1, null), sniff);
        Assert.True(sniff.IsExpandableArchive);
        Assert.Equal(SniffedArchiveFormat.Gzip, await ArchiveFormatSniffer.SniffAsync(path, default));
    }

    [Fact]
    public async Task PlainGzipTextAndSevenZipAreNotExpandable()
    {
        var gzText = Path.Combine(_dir, "app.log.gz");
        await using (var file = File.Create(gzText))
        await using (var gz = new GZipStream(file, CompressionLevel.Fastest))
            await gz.WriteAsync("2024-01-01 started\n"u8.ToArray());
        Assert.Equal(default, await ArchiveFormatSniffer.SniffContainerAsync(gzText, default));

        var sevenZip = Path.Combine(_dir, "bundle.zip");
        await File.WriteAllBytesAsync(sevenZip, [0x37, 0x7A, 0xBC, 0xAF, 0x27, 0x1C, 0, 4]);
        var sniff = await ArchiveFormatSniffer.SniffContainerAsync(sevenZip, default);
        Assert.True(sniff.IsUnsupportedArchive);
        Assert.False(sniff.IsExpandableArchive);
    }

    [Fact]
    public async Task TellsOfficeDocumentsAndEncryptedEntries()
    {
        var docx = Zip("report.docx", ("[Content_Types].xml", false), ("word/document.xml", false));
        Assert.True(OoxmlPackageSniffer.HasContentTypesFirstEntry(File.ReadAllBytes(docx)));
        Assert.Equal(OoxmlDocumentKind.Word, await OoxmlPackageSniffer.SniffKindAsync(docx, default));

        var tsf = Zip("tsf.zip", ("logs/a.log", false), ("secret/keys.txt", true));
        Assert.False(OoxmlPackageSniffer.HasContentTypesFirstEntry(File.ReadAllBytes(tsf)));
        Assert.Equal(["secret/keys.txt"], await ZipEncryptedEntryScanner.ScanAsync(tsf, default));
    }
}
