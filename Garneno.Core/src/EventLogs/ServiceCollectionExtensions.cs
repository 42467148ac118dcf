using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;

namespace Garneno.Core.EventLogs;

public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Registers the OS event-log surface of this machine: the Windows Event Log on Windows, the
    /// systemd journal elsewhere, with exported .evtx files read beside either; plus the privilege check and the installed-app log discovery.
    /// </summary>
    public static IServiceCollection AddOsEventLogSources(this IServiceCollection services)
    {
        ArgumentNullException.ThrowIfNull(services);
        services.TryAddSingleton<IPrivilegeService, PrivilegeService>();
        services.TryAddSingleton<IInstalledAppLogDiscovery, InstalledAppLogDiscovery>();
        services.TryAddSingleton<IProcessRunner, ProcessRunner>();
        services.TryAddSingleton<IWindowsEventLogApi>(_ => OperatingSystem.IsWindows()
            ? new WindowsEventLogApi()
            : new UnsupportedWindowsEventLogApi());
        services.TryAddSingleton<IEventLogSource>(sp => new ExportedEvtxEventLogSource(OperatingSystem.IsWindows()
            ? new WindowsEventLogSource(sp.GetRequiredService<IWindowsEventLogApi>(), null,
                sp.GetService<ILogger<WindowsEventLogSource>>(), sp.GetService<TimeProvider>())
            : new LinuxEventLogSource(sp.GetRequiredService<IProcessRunner>(), sp.GetService<ILogger<LinuxEventLogSource>>())));
        return services;
    }
}
