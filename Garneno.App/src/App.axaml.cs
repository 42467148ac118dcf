using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using LiveChartsCore;
using LiveChartsCore.SkiaSharpView;
using Garneno.App.Services;
using Garneno.App.Services.Catalog;
using Garneno.App.ViewModels;
using Garneno.App.Views;
using Garneno.Core.Syslog;
using Garneno.Projects;
using Garneno.Storage.Settings;

namespace Garneno.App;

public class App : Application
{
    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        // Configured before any window exists, so charts built by the main window pick up the
        // SkiaSharp mappers and theme.
        LiveCharts.Configure(config =>
            config.AddSkiaSharp().AddDefaultMappers().AddLightTheme());

        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // Unlike the services below, a missing view model registration is not caught and fails
            // startup.
            var viewModel = Program.Services.GetRequiredService<MainWindowViewModel>();
            var window = new MainWindow { DataContext = viewModel };
            desktop.MainWindow = window;
            // The program ends with its main window, whatever other windows (pop-out viewers) are open.
            desktop.ShutdownMode = ShutdownMode.OnMainWindowClose;

            // Fire-and-forget. Startup loads wait only for Opened, not for InitializeAsync, so the
            // two can run at the same time.
            _ = InitializeViewModelAsync(viewModel, window);

            var startupArgs = Program.StartupArgs;
            if (startupArgs is not null && startupArgs.HasAnyPositional)
            {
                LoadWhenWindowIsOpen(viewModel, window, startupArgs);
            }

            // Files opened from the shell arrive as activations; route them
            // through the same load path as the startup arguments.
            WireDocumentActivation(viewModel, window);

            try
            {
                var updateRunner = Program.Services.GetRequiredService<NordeRix.Argus.UpdateCheckRunner>();
                updateRunner.Start();
                // Stop is registered only once Start has returned without throwing.
                desktop.ShutdownRequested += (_, _) => updateRunner.Stop();
            }
            catch (Exception ex) when (ex is not StackOverflowException and not OutOfMemoryException)
            {
                // A host without the registrations shouldn't prevent startup.
            }

            try
            {
                var catalogRunner = Program.Services.GetRequiredService<OutOfBandCatalogRunner>();
                catalogRunner.Start();
                desktop.ShutdownRequested += (_, _) => catalogRunner.Stop();
            }
            catch (Exception ex) when (ex is not StackOverflowException and not OutOfMemoryException)
            {
                // A host without the registration shouldn't prevent startup.
            }

            try
            {
                // Drain the syslog analysis spool on exit so flushed rows
                // are not lost.
                var spooler = Program.Services.GetRequiredService<Garneno.Core.Syslog.ISyslogDiskSpooler>();
                desktop.ShutdownRequested += (_, _) => DrainSyslogSpoolOnShutdown(spooler);
            }
            catch (Exception ex) when (ex is not StackOverflowException and not OutOfMemoryException)
            {
                // A host without the registration shouldn't block startup.
            }

            try
            {
                var projectManager = Program.Services.GetRequiredService<IProjectManager>();
                desktop.ShutdownRequested += (_, _) => projectManager.ReclaimExtractedMaterial();
            }
            catch (Exception ex) when (ex is not StackOverflowException and not OutOfMemoryException)
            {
                // A host without a project manager shouldn't block shutdown.
            }

            // Handlers run in subscription order, so the host is stopped only after the update and
            // catalog stops, the spool drain and the reclaim have returned. Worst case, the drain
            // adds 10 s and the host stop adds 6 s.
            var appHost = Program.AppHost;
            if (appHost is not null)
            {
                desktop.ShutdownRequested += (_, _) => StopHostOnShutdown(appHost);
                // A stop of the host (SIGTERM at logout) closes the main window as an approved close
                // does, so the chores above run and the process ends.
                appHost.Services.GetRequiredService<IHostApplicationLifetime>().ApplicationStopping.Register(() =>
                    Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                    {
                        if (window.IsVisible) window.CloseForUpgrade();
                    }));
            }
        }

        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// Drains syslog's analysis spool under a ten-second budget, racing the
    /// drain against its own timeout so a wedged call cannot keep the
    /// process alive past the budget.
    /// </summary>
    internal static void DrainSyslogSpoolOnShutdown(ISyslogDiskSpooler spooler)
    {
        try
        {
            // WhenAny does not cancel the drain and does not rethrow its fault. After 10 s the
            // handler returns while EndSessionAsync may still be running. The catch only sees
            // exceptions thrown synchronously by the EndSessionAsync call itself.
            _ = Task.WhenAny(spooler.EndSessionAsync(), Task.Delay(TimeSpan.FromSeconds(10)))
                .GetAwaiter().GetResult();
        }
        catch (Exception ex) when (ex is not StackOverflowException and not OutOfMemoryException)
        {
            // Broken host or cancellation: best-effort shutdown drain only.
        }
    }

    /// <summary>
    /// Stops the background host under a five-second budget by default,
    /// racing the stop against its own timeout so a wedged host cannot keep
    /// the process alive.
    /// </summary>
    internal static void StopHostOnShutdown(IHost host, TimeSpan? timeout = null)
    {
        var t = timeout ?? TimeSpan.FromSeconds(5);
        try
        {
            // The fallback delay is one second longer than the timeout handed to StopAsync, so the
            // host gets to honour its own timeout first. The delay wins only if the stop ignores
            // it. With the default of 5 s, this handler returns after at most 6 s.
            _ = Task.WhenAny(host.StopAsync(t), Task.Delay(t + TimeSpan.FromSeconds(1)))
                .GetAwaiter().GetResult();
        }
        catch (Exception ex) when (ex is not StackOverflowException and not OutOfMemoryException)
        {
            // Shutdown cleanup is best-effort; a throw here would crash the
            // shutdown event visibly.
        }
    }

    /// <summary>
    /// Listens for the lifetime's Activated event and parses each file
    /// activation's local paths with the same StartupArguments.Parse gate the
    /// startup arg path uses. Items with no local path are reported as
    /// missing; when none resolve, the drop-status line reports them.
    /// </summary>
    private void WireDocumentActivation(MainWindowViewModel viewModel, Avalonia.Controls.Window mainWindow)
    {
        try
        {
            if (TryGetFeature(typeof(IActivatableLifetime)) is not IActivatableLifetime lifetime)
            {
                return;
            }

            lifetime.Activated += (_, activationArgs) =>
            {
                if (activationArgs is not FileActivatedEventArgs fileActivation)
                {
                    return;
                }

                // An empty activation is ignored quietly rather than reporting "0 item(s)" below.
                if (fileActivation.Files.Count == 0)
                {
                    return;
                }

                var paths = new List<string>();
                var unresolved = new List<string>();
                foreach (var file in fileActivation.Files)
                {
                    var localPath = file.TryGetLocalPath();
                    if (!string.IsNullOrEmpty(localPath))
                    {
                        paths.Add(localPath);
                    }
                    else
                    {
                        // Items without a local path can only be named by their display name.
                        unresolved.Add(file.Name);
                    }
                }

                if (paths.Count == 0)
                {
                    viewModel.NotifyDropRejected(
                        $"The system asked Garneno to open {unresolved.Count} item(s), but none of them resolved to a " +
                        $"readable file on this machine: {string.Join(", ", unresolved)}");
                    return;
                }

                var parsed = StartupArguments.Parse(paths.ToArray());
                if (unresolved.Count > 0)
                {
                    // Unresolved names are appended to the missing paths Parse already found, so
                    // both are reported together.
                    parsed = parsed with
                    {
                        MissingPaths = [.. parsed.MissingPaths, .. unresolved],
                    };
                }

                // If Parse yields nothing positional, the activation is dropped without a notice.
                if (parsed.HasAnyPositional)
                {
                    LoadWhenWindowIsOpen(viewModel, mainWindow, parsed);
                }
            };
        }
        catch (Exception ex) when (ex is not StackOverflowException and not OutOfMemoryException)
        {
            // Lifetime wiring is best-effort convenience; startup must not
            // fail over it.
        }
    }

    private static void LoadWhenWindowIsOpen(
        MainWindowViewModel viewModel,
        Avalonia.Controls.Window mainWindow,
        StartupArguments startupArgs)
    {
        if (mainWindow.IsVisible)
        {
            _ = LoadStartupPathsAsync(viewModel, startupArgs);
            return;
        }

        mainWindow.Opened += OpenedOnce;

        void OpenedOnce(object? openedSender, EventArgs openedArgs)
        {
            // Unsubscribe first so a later Opened does not load the same arguments again. Each
            // call adds its own handler, so several activations before the window opens each queue
            // their own load.
            mainWindow.Opened -= OpenedOnce;
            _ = LoadStartupPathsAsync(viewModel, startupArgs);
        }
    }

    private static async Task LoadStartupPathsAsync(
        MainWindowViewModel viewModel,
        StartupArguments startupArgs)
    {
        try
        {
            await viewModel.LoadStartupPathsAsync(startupArgs).ConfigureAwait(true);
        }
        catch (Exception ex) when (ex is not StackOverflowException and not OutOfMemoryException)
        {
            // A failed startup load must not crash the launch.
        }
    }

    private static async Task InitializeViewModelAsync(
        MainWindowViewModel viewModel,
        Avalonia.Controls.Window mainWindow)
    {
        try
        {
            await viewModel.InitializeAsync().ConfigureAwait(true);
        }
        catch (Exception ex) when (ex is not StackOverflowException and not OutOfMemoryException)
        {
            // A failed initialization must not stop the launch.
        }

        // First-run prompt: a fresh install is offered the wizard once.
        await EvaluateFirstRunGateAsync(mainWindow).ConfigureAwait(true);
    }

    /// <summary>
    /// Reads persisted settings and, when <see cref="FirstRunGate"/> says a
    /// fresh install should be offered the wizard, shows it as a modal over
    /// <paramref name="mainWindow"/> once the window is visible.
    /// </summary>
    private static async Task EvaluateFirstRunGateAsync(Avalonia.Controls.Window mainWindow)
    {
        try
        {
            var settingsStore = Program.Services.GetRequiredService<ISettingsStore>();
            var gate = Program.Services.GetRequiredService<FirstRunGate>();
            var settings = await settingsStore.LoadAsync().ConfigureAwait(true);
            // The same settings snapshot is passed on to the later claim, even when showing waits
            // for Opened.
            if (!gate.ShouldPrompt(settings))
            {
                return;
            }

            // The gate passed but the window is not visible yet: hold the
            // prompt until Opened rather than dropping it for the run.
            if (mainWindow.IsVisible)
            {
                await ShowFirstRunWizardAsync(mainWindow, gate, settings).ConfigureAwait(true);
            }
            else
            {
                mainWindow.Opened += OpenedOnce;
            }

            // This async void handler runs long after the outer try has exited, so it needs its
            // own catch. Otherwise an exception would surface on the UI thread.
            async void OpenedOnce(object? openedSender, EventArgs openedArgs)
            {
                mainWindow.Opened -= OpenedOnce;
                try
                {
                    await ShowFirstRunWizardAsync(mainWindow, gate, settings).ConfigureAwait(true);
                }
                catch (Exception ex) when (ex is not StackOverflowException and not OutOfMemoryException)
                {
                    // The prompt is best-effort: a failed show must not crash
                    // the launch.
                }
            }
        }
        catch (Exception ex) when (ex is not StackOverflowException and not OutOfMemoryException)
        {
            // Settings unreadable: skip the auto-prompt for this launch.
        }
    }

    private static async Task ShowFirstRunWizardAsync(
        Avalonia.Controls.Window mainWindow,
        FirstRunGate gate,
        AppSettings settings)
    {
        // The claim is made at show time, not at the gate check, so the deferred path waiting for
        // Opened still has to win it. If the claim fails, no wizard is shown.
        if (!gate.TryClaimPrompt(settings))
        {
            return;
        }

        var viewModel = Program.Services.GetRequiredService<FirstRunWizardViewModel>();
        var wizard = new FirstRunWizard(viewModel);
        _ = await wizard.ShowDialog<bool>(mainWindow).ConfigureAwait(true);
    }
}
