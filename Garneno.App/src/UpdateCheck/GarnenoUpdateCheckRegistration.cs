using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using NordeRix.Argus;

namespace Garneno.App.UpdateCheck;

/// <summary>
/// Garneno-side wire-up of Argus's update-check service on every
/// host (MSIX, WiX, portable). Sits in the app process so the
/// <see cref="NordeRix.Argus.ServiceCollectionExtensions"/> extension
/// methods are reachable on the
/// <see cref="IServiceCollection"/> the App builds.
/// </summary>
internal static class GarnenoUpdateCheckRegistration
{
    /// <summary>
    /// Cadence Garneno asks Argus's background update-check timer
    /// to run on.
    /// </summary>
    internal static readonly TimeSpan Cadence = TimeSpan.FromHours(4);

    /// <summary>
    /// Register the Garneno-side policy + last-check persister,
    /// build <see cref="UpdateCheckService"/> over the supplied config +
    /// the <see cref="UpdateCheckClient"/> registered by
    /// <see cref="NordeRix.Argus.ServiceCollectionExtensions.AddNordeRixUpdateCheck"/>,
    /// and hand the supplied <see cref="UpdateCheckConfig"/> to
    /// Argus's registrar.
    /// </summary>
    /// <param name="services">
    /// The main host's <see cref="IServiceCollection"/>.
    /// </param>
    /// <param name="config">
    /// Per-host <see cref="UpdateCheckConfig"/>.
    /// </param>
    /// <returns>The same <paramref name="services"/> instance, for chaining.</returns>
    public static IServiceCollection AddGarnenoUpdateCheck(
        this IServiceCollection services,
        UpdateCheckConfig config)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(config);

        // Policy + persister bind to the app's settings store
        // BEFORE the Argus AddNordeRixUpdateCheck call.
        services.AddUpdateCheckPolicy<GarnenoUpdateCheckPolicy>();
        services.AddLastCheckPersister<GarnenoLastCheckPersister>();

        // Only the client is a required DI dependency; the time
        // provider and logger are optional, and the cadence is
        // Garneno's own.
        services.TryAddSingleton(sp => new UpdateCheckService(
            sp.GetRequiredService<UpdateCheckClient>(),
            config.Version,
            sp.GetService<TimeProvider>(),
            sp.GetService<Microsoft.Extensions.Logging.ILogger<UpdateCheckService>>(),
            cadence: Cadence));

        // Argus registrar. The host-specific seams above land
        // first so the Argus call sees a complete service graph.
        services.AddNordeRixUpdateCheck(config);

        return services;
    }
}
