/*
 * Checks the installer downloader against a stub HTTP handler that returns one fixed response to
 * every request and counts the requests. A plain-http URL and a URL on another host must both
 * throw before any request is sent. An https URL on the release host must save the body under the
 * URL's last path segment and report its size and lowercase hex SHA-256. A 302 answer must raise
 * an HttpRequestException and leave no file behind, and the temporary folder is removed at the
 * end.
 */
using System.Net;
using Garneno.App.UpdateCheck.Install;
using Xunit;

namespace Garneno.Tests.App;

/// <summary>The installer download fetches only over HTTPS from the release host, follows no redirect, and hashes what it wrote.</summary>
public sealed class InstallerDownloadTests
{
    /// <summary>
    /// The handler returns the same response object for every request, whatever its URL, so the
    /// test alone decides what the downloader receives.
    /// </summary>
    private sealed class Answer(HttpResponseMessage response) : HttpMessageHandler
    {
        public int Requests { get; private set; }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Requests++;
            return Task.FromResult(response);
        }
    }

    [Fact]
    public async Task OnlyTheReleaseHostIsFetchedAndRedirectsAreRefused()
    {
        var dir = Directory.CreateTempSubdirectory("garneno-installer-").FullName;
        try
        {
            var body = new Answer(new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent("installer"u8.ToArray()) });
            var downloader = new HttpInstallerDownloader(new HttpClient(body), dir, null);
            await Assert.ThrowsAsync<InvalidOperationException>(() => downloader.DownloadAsync("http://releases.garneno.example/releases/latest/a-setup.exe", null));
            await Assert.ThrowsAsync<InvalidOperationException>(() => downloader.DownloadAsync("https://elsewhere.example/a-setup.exe", null));
            // A count of zero shows that both refusals happen before the HttpClient is used at
            // all.
            Assert.Equal(0, body.Requests);

            var got = await downloader.DownloadAsync("https://releases.garneno.example/releases/latest/a-setup.exe", null);
            Assert.Equal("a-setup.exe", got.FileName);
            // "installer" is nine one-byte characters in UTF-8, so the reported size is 9.
            Assert.Equal(9, got.SizeBytes);
            Assert.Equal(Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData("installer"u8)), got.Sha256);

            var redirect = new HttpResponseMessage(HttpStatusCode.Found);
            redirect.Headers.Location = new Uri("https://elsewhere.example/b-setup.exe");
            var moved = new HttpInstallerDownloader(new HttpClient(new Answer(redirect)), dir, null);
            // A bare HttpMessageHandler does not follow redirects, so the downloader itself sees
            // the 302 status and the test expects it to throw rather than fetch the Location.
            await Assert.ThrowsAsync<HttpRequestException>(() => moved.DownloadAsync("https://releases.garneno.example/releases/latest/b-setup.exe", null));
            // The refused download leaves no file named after the requested installer in the
            // folder.
            Assert.False(File.Exists(Path.Combine(dir, "b-setup.exe")));
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }
}
