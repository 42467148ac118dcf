using System.Net;
using System.Net.Sockets;
using Garneno.App.UpdateCheck;
using Garneno.Storage.Settings;
using Microsoft.Extensions.DependencyInjection;
using NordeRix.Argus;
using Xunit;

namespace Garneno.Tests.App;

/// <summary>
/// <c>--check-updates-now</c> through its command class on the App's update-check
/// registration (policy and last-check persister over a settings file): a feed that answers is
/// exit 0 whatever it says, a feed out of reach exit 1.
/// </summary>
public sealed class HeadlessUpdateCheckTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("garneno-updatecheck-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    private static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        var port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    private Task<int> CheckAsync(string endpoint) => CheckUpdatesNowCommand.RunAsync(new ServiceCollection()
        .AddLogging()
        .AddSingleton<ISettingsStore>(new JsonFileSettingsStore(Path.Combine(_dir, "settings.json")))
        .AddGarnenoUpdateCheck(new UpdateCheckConfig("garneno-for-veeam", "1.0.0", "linux-x64", endpoint))
        .BuildServiceProvider());

    [Fact]
    public async Task AnsweringFeedPassesAndAFeedOutOfReachFails()
    {
        var port = FreePort();
        using var feed = new HttpListener();
        feed.Prefixes.Add($"http://127.0.0.1:{port}/");
        feed.Start();
        // The feed knows no product: 404 for every request (no appcast yet).
        _ = Task.Run(async () =>
        {
            while (feed.IsListening)
            {
                try { var ctx = await feed.GetContextAsync(); ctx.Response.StatusCode = 404; ctx.Response.Close(); }
                catch (HttpListenerException) { return; }
                catch (ObjectDisposedException) { return; }
            }
        });

        Assert.Equal(0, await CheckAsync($"http://127.0.0.1:{port}"));
        Assert.Equal(1, await CheckAsync($"http://127.0.0.1:{FreePort()}"));
    }
}
