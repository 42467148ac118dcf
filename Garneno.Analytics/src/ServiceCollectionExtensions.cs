using Microsoft.Extensions.DependencyInjection;

namespace Garneno.Analytics;

/// <summary>
/// DI helper — registers Garneno.Analytics into the host's
/// <see cref="IServiceCollection"/>.
/// </summary>
public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Register the default <see cref="InMemoryAnalyticsService"/> as the singleton
    /// implementation of <see cref="IAnalyticsService"/>.
    /// </summary>
    public static IServiceCollection AddGarnenoAnalytics(this IServiceCollection services)
    {
        // Fails fast on a null collection, since extension syntax allows calling this on a null
        // reference.
        ArgumentNullException.ThrowIfNull(services);
        // One instance is shared for the host's lifetime, so anything it loads stays visible to
        // every consumer and it must tolerate concurrent calls.
        services.AddSingleton<IAnalyticsService, InMemoryAnalyticsService>();
        return services;
    }
}
