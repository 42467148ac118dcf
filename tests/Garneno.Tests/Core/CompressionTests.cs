using System.Text;
using Garneno.Core.Compression;
using Garneno.Core.EncodingDetection;
using Xunit;

namespace Garneno.Tests.Core;

public class CompressionTests
{
    // "alpha\nbeta\n" compressed by the gzip, bzip2, xz and zstd command-line tools.
    [Theory]
    [InlineData(".gz", "H4sIAAAAAAAAA0vMKchI5EpKLUnkAgBuUDBuCwAAAA==")]
    [InlineData(".bz2", "QlpoOTFBWSZTWbVmTfEAAAJBgAAQMkREACAAMQwIGgyepaJqZA8XckU4UJC1Zk3x")]
    [InlineData(".xz", "/Td6WFoAAATm1rRGAgAhARYAAAB0L+WjAQAKYWxwaGEKYmV0YQoAAM+Gve2Ecg4KAAEjC8Ib/QkftvN9AQAAAAAEWVo=")]
    [InlineData(".zst", "KLUv/SQLWQAAYWxwaGEKYmV0YQp0bFIH")]
    public async Task ReadsCompressedLogIntoLines(string extension, string base64)
    {
        var path = Path.Combine(Path.GetTempPath(), $"garneno-{Guid.NewGuid():N}.log{extension}");
        await File.WriteAllBytesAsync(path, Convert.FromBase64String(base64));
        try
        {
            Assert.True(DecompressionHelper.IsCompressed(path));
            Assert.EndsWith(".log", DecompressionHelper.StripCompressionExtension(path));
            var lines = new List<string>();
            await foreach (var line in DecompressionHelper.ReadLinesAsync(path))
                lines.Add(line);
            Assert.Equal(["alpha", "beta"], lines);
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public void DetectsUtf16WithBomAndPlainUtf8()
    {
        var path = Path.Combine(Path.GetTempPath(), $"garneno-{Guid.NewGuid():N}.log");
        try
        {
            File.WriteAllText(path, "2024-01-01 error\n", Encoding.Unicode);
            Assert.Equal(Encoding.Unicode.CodePage, EncodingDetector.DetectEncoding(path).CodePage);

            File.WriteAllText(path, "2024-01-01 Fehler: Größe\n", new UTF8Encoding(false));
            Assert.Equal(Encoding.UTF8.CodePage, EncodingDetector.DetectEncoding(path).CodePage);

            File.WriteAllBytes(path, Encoding.Latin1.GetBytes("Gr\u00f6\u00dfe"));
            Assert.Equal(Encoding.Latin1.CodePage, EncodingDetector.DetectEncoding(path).CodePage);
        }
        finally
        {
            File.Delete(path);
        }
    }
}
