using Microsoft.Extensions.DependencyInjection;

namespace Garneno.Workflows.Veeam;

public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Registers the Advanced Veeam Mode workflow, the fleet collection service and its
    /// PowerShell runspace factory. The host registers the <see cref="IVeeamAuthProvider"/>.
    /// </summary>
    public static IServiceCollection AddVeeamFleet(this IServiceCollection services)
    {
        ArgumentNullException.ThrowIfNull(services);

        services.AddSingleton<IPsRunspaceFactory, PsRunspaceFactory>();
        services.AddSingleton<IVeeamFleetService, VeeamFleetService>();
        services.AddSingleton<IGuidedWorkflow, VeeamFleetWorkflow>();

        return services;
    }
}
