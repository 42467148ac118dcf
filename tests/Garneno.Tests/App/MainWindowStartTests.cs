using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Garneno.App;
using Garneno.App.ViewModels;
using Garneno.App.Views;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Xunit;

// Avalonia allows one application per process: every headless test shares this session.
[assembly: AvaloniaTestApplication(typeof(Garneno.Tests.App.MainWindowStartTests))]

namespace Garneno.Tests.App;

/// <summary>
/// The shell as the program starts it: the production service graph (over a temporary data
/// root) resolves the main window's view model, the window opens with its panels on a headless
/// Avalonia platform, and a path given at startup is loaded into the session and its sidebar.
/// </summary>
[Collection(nameof(MainWindowStartTests))]
public sealed class MainWindowStartTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("garneno-shell-").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    /// <summary>The entry point <see cref="HeadlessUnitTestSession"/> builds the app through.</summary>
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<Garneno.App.App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    [Fact]
    public async Task TheMainWindowOpensWithItsPanelsAndLoadsAStartupPath()
    {
        var log = Path.Combine(_root, "syslog.log");
        await File.WriteAllTextAsync(log,
            "<34>Oct 11 22:14:15 mymachine su: 'su root' failed for lonvick on /dev/pts/8\n" +
            "<13>Oct 11 22:14:16 mymachine sshd[811]: Accepted password for backup from 192.0.2.7 port 50522 ssh2\n");
        using var host = Host.CreateApplicationBuilder()
            .ConfigureGarnenoServices(new GarnenoDataRoots(Path.Combine(_root, "roaming"), Path.Combine(_root, "local")))
            .Build();
        var session = HeadlessUnitTestSession.GetOrStartForAssembly(typeof(MainWindowStartTests).Assembly);

        await session.Dispatch(async () =>
        {
            var vm = host.Services.GetRequiredService<MainWindowViewModel>();
            var window = new MainWindow { DataContext = vm };
            window.Show();

            var panels = window.FindControl<TabControl>("MainTabs")!.Items.Cast<TabItem>()
                .Select(t => t.Content?.GetType()).ToList();
            Assert.Contains(typeof(FindingsPanel), panels);
            Assert.Contains(typeof(ReadPanel), panels);
            Assert.Contains(typeof(ChatPanel), panels);
            Assert.Contains(typeof(TimelinePanel), panels);
            Assert.Contains(window.FindControl<Menu>("MainMenu")!.Items.Cast<MenuItem>(), m => Equals(m.Header, "_File"));

            await vm.LoadStartupPathsAsync(StartupArguments.Parse([log]));

            Assert.True(vm.HasSession);
            await vm.SourceSidebar.FilterRecomputeInFlight;
            Assert.Contains(window.FindControl<ListBox>("SourceList")!.Items.Cast<SourceDisplayItem>(), s => s.FilePath == log);
            window.Close();
            // The render and layout work the close queued runs while this session's platform is up.
            Avalonia.Threading.Dispatcher.UIThread.RunJobs();
            return true;
        }, CancellationToken.None);
    }
}

/// <summary>The Avalonia platform is process-wide: the window test runs alone, not beside the
/// tests that touch the dispatcher from other threads.</summary>
[CollectionDefinition(nameof(MainWindowStartTests), DisableParallelization = true)]
public sealed class MainWindowStartTestsCollection;
