using Microsoft.Extensions.DependencyInjection;

namespace Garneno.WindowsDump;

/// <summary>
/// Registers Windows dump analysis services in dependency injection containers.
/// </summary>
public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Adds Windows dump analysis services from this assembly.
    /// </summary>
    /// <param name="services">Service collection to mutate.</param>
    /// <returns>The same service collection for chaining.</returns>
    public static IServiceCollection AddWindowsDumpAnalysis(this IServiceCollection services)
    {
        // Registrations are all singletons, so each implementation is shared across the
        // container's lifetime and is resolved once per provider.
        ArgumentNullException.ThrowIfNull(services);

        services.AddSingleton<IDumpDiscoveryService, WindowsDumpDiscoveryService>();
        services.AddSingleton<IDebuggerLocator, WindowsDebuggerLocator>();
        services.AddSingleton<ISymbolStoreFactory, TempSymbolStoreFactory>();
        services.AddSingleton<IDebuggerProcessRunner, CdbProcessRunner>();
        // Calling this twice adds duplicate descriptors; the last registration for each interface
        // wins on single resolution.
        services.AddSingleton<IDumpAnalyzer, DumpAnalyzer>();
        return services;
    }
}
