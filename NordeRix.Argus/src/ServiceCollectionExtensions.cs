using System;
using System.Net.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace NordeRix.Argus;

/// <summary>
/// Registers the update-check subsystem. The consuming app supplies an
/// UpdateCheckConfig, an IUpdateCheckPolicy implementation and an
/// ILastCheckPersister implementation; the SDK provides the rest.
/// </summary>
public static class ServiceCollectionExtensions
{
    /// <summary>Registers the SDK HttpClient + client + service + runner trio.</summary>
    public static IServiceCollection AddNordeRixUpdateCheck(
        this IServiceCollection services,
        UpdateCheckConfig config)
    {
        // TryAdd keeps an earlier config registration for resolution. The factories below capture
        // this argument, so the client and service always use this config regardless.
        services.TryAddSingleton(config);
        // Named client. Handler or timeout settings registered for "NordeRixUpdateCheck" apply to
        // the client built below.
        services.AddHttpClient("NordeRixUpdateCheck");

        // TryAdd keeps any client, service or runner registered before this call, so these
        // factories are then never used.
        services.TryAddSingleton<UpdateCheckClient>(sp =>
        {
            var http = sp.GetRequiredService<IHttpClientFactory>().CreateClient("NordeRixUpdateCheck");
            var policy = sp.GetRequiredService<IUpdateCheckPolicy>();
            // Optional. When TimeProvider or a logger is not registered, null is passed to the
            // constructor.
            var timeProvider = sp.GetService<TimeProvider>();
            var logger = sp.GetService<Microsoft.Extensions.Logging.ILogger<UpdateCheckClient>>();
            return new UpdateCheckClient(http, config, policy, timeProvider, logger);
        });

        services.TryAddSingleton<UpdateCheckService>(sp =>
        {
            var client = sp.GetRequiredService<UpdateCheckClient>();
            var timeProvider = sp.GetService<TimeProvider>();
            var logger = sp.GetService<Microsoft.Extensions.Logging.ILogger<UpdateCheckService>>();
            return new UpdateCheckService(client, config.Version, timeProvider, logger);
        });

        services.TryAddSingleton<UpdateCheckRunner>(sp =>
        {
            var service = sp.GetRequiredService<UpdateCheckService>();
            var persister = sp.GetRequiredService<ILastCheckPersister>();
            var logger = sp.GetService<Microsoft.Extensions.Logging.ILogger<UpdateCheckRunner>>();
            return new UpdateCheckRunner(service, persister, logger);
        });

        return services;
    }

    /// <summary>Swap in a custom IUpdateCheckPolicy implementation (tests, multi-tenant scenarios).</summary>
    public static IServiceCollection AddUpdateCheckPolicy<TPolicy>(
        this IServiceCollection services)
        where TPolicy : class, IUpdateCheckPolicy
    {
        // TryAdd means only the first IUpdateCheckPolicy registration counts. Calling this after
        // another one has no effect.
        services.TryAddSingleton<IUpdateCheckPolicy, TPolicy>();
        return services;
    }

    /// <summary>Swap in a custom ILastCheckPersister implementation.</summary>
    public static IServiceCollection AddLastCheckPersister<TPersister>(
        this IServiceCollection services)
        where TPersister : class, ILastCheckPersister
    {
        // Same first-registration-wins rule as the policy.
        services.TryAddSingleton<ILastCheckPersister, TPersister>();
        return services;
    }
}
