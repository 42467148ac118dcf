using System.Net;
using System.Security.Cryptography;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Garneno.App.UpdateCheck.Install;

/// <summary>
/// Fetches an installer over HTTPS from the release host only, into a download folder, hashing
/// the bytes as they arrive. A redirect is refused rather than followed, so the file always
/// comes from the address the feed named.
/// </summary>
internal sealed class HttpInstallerDownloader : IInstallerDownloader
{
    private readonly HttpClient _http;
    private readonly string _downloadDirectory;
    private readonly ILogger _logger;

    public HttpInstallerDownloader(HttpClient http, string? downloadDirectory, ILogger<HttpInstallerDownloader>? logger)
    {
        _http = http ?? throw new ArgumentNullException(nameof(http));
        _downloadDirectory = downloadDirectory ?? Path.Combine(Path.GetTempPath(), "garneno-upgrade");
        _logger = logger ?? NullLogger<HttpInstallerDownloader>.Instance;
    }

    public async Task<DownloadedInstaller> DownloadAsync(string downloadUrl, IProgress<DownloadProgress>? progress, CancellationToken cancellationToken = default)
    {
        if (!Uri.TryCreate(downloadUrl, UriKind.Absolute, out var uri) || !ReleaseDownloadHost.IsTrusted(uri))
        {
            throw new InvalidOperationException(ReleaseDownloadHost.RefusalDetail(downloadUrl));
        }

        using var response = await _http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
        if ((int)response.StatusCode is >= 300 and < 400)
        {
            throw new HttpRequestException(
                $"The release host answered {(int)response.StatusCode} with a redirect to {response.Headers.Location}; redirects are not followed.",
                null, response.StatusCode);
        }
        response.EnsureSuccessStatusCode();

        var fileName = Path.GetFileName(uri.AbsolutePath);
        if (string.IsNullOrEmpty(fileName)) fileName = "installer.exe";
        Directory.CreateDirectory(_downloadDirectory);
        var path = Path.Combine(_downloadDirectory, fileName);
        var total = response.Content.Headers.ContentLength;

        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        long received = 0;
        try
        {
            await using var source = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
            await using var target = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);
            var buffer = new byte[81920];
            int read;
            while ((read = await source.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
            {
                await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                hash.AppendData(buffer, 0, read);
                received += read;
                progress?.Report(new DownloadProgress(received, total));
            }
        }
        catch
        {
            // A partial file must not be mistaken for an installer later.
            try { File.Delete(path); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            throw;
        }

        if (total is { } expected && expected != received)
        {
            File.Delete(path);
            throw new IOException($"Download of {fileName} ended after {received} of {expected} bytes.");
        }

        var sha256 = Convert.ToHexStringLower(hash.GetHashAndReset());
        _logger.LogInformation("Downloaded {File} ({Bytes} bytes, sha256 {Sha256}).", fileName, received, sha256);
        return new DownloadedInstaller(path, fileName, sha256, received);
    }
}
