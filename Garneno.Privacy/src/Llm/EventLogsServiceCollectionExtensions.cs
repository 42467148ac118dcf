using Garneno.Core.EventLogs;
using Garneno.Llm;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Garneno.Privacy.Llm;

/// <summary>
/// Canonical <c>Add*</c> for the OS event-log privacy tier: the shared
/// event log sources plus the
/// <see cref="IOutboundQueryObserver"/> / <see cref="IOutboundQueryScrubber"/>
/// SPI implementations.
/// </summary>
public static class EventLogsServiceCollectionExtensions
{
    /// <summary>
    /// Forwards to <see cref="ServiceCollectionExtensions.AddOsEventLogSources"/>
    /// and registers the privacy-tier observer / scrubber unless they are
    /// already registered. Returns <paramref name="services"/> for fluent
    /// chaining.
    /// </summary>
    public static IServiceCollection AddOsEventLogs(this IServiceCollection services)
    {
        ArgumentNullException.ThrowIfNull(services);

        // The event log sources are added on every call, regardless of whether the observer and
        // scrubber below are already registered.
        services.AddOsEventLogSources();
        // TryAdd keeps any observer or scrubber registered earlier, so a host can substitute its
        // own by registering it before this call.
        services.TryAddSingleton<IOutboundQueryObserver, WebSearchAuditObserver>();
        services.TryAddSingleton<IOutboundQueryScrubber, WebSearchQueryScrubber>();

        return services;
    }
}
