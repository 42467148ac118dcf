using System.Net;
using System.Net.Sockets;
using Garneno.Privacy.Ner;
using Xunit;

namespace Garneno.Tests.Privacy;

public class NerModelServiceTests
{
    [Fact]
    public async Task DownloadAsync_RefusesAModelWhoseDigestDiffersFromThePinnedOne()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var context = await listener.GetContextAsync();
                var body = "not a model"u8.ToArray();
                await context.Response.OutputStream.WriteAsync(body);
                context.Response.Close();
            }
        });

        var directory = Path.Combine(Path.GetTempPath(), "garneno-ner-" + Guid.NewGuid().ToString("N"));
        var options = new NerDownloadOptions($"http://127.0.0.1:{port}/model.onnx", $"http://127.0.0.1:{port}/vocab.txt",
            Path.Combine(directory, "model.onnx"), Path.Combine(directory, "vocab.txt"), 11, new string('0', 64));
        try
        {
            using var service = new NerModelService(options);

            Assert.False(await service.DownloadAsync(null));
            Assert.Equal(NerModelState.Failed, service.State);
            Assert.Contains("integrity", service.LastError, StringComparison.Ordinal);
            Assert.False(File.Exists(options.LocalModelPath));
        }
        finally
        {
            if (Directory.Exists(directory)) Directory.Delete(directory, recursive: true);
        }
    }
}
