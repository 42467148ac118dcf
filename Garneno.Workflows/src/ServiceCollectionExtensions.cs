/*
 * Registers a singleton workflow registry with dependency injection, built from every registered
 * IGuidedWorkflow, and adds GlobalProtectWorkflow as one such workflow.
 */
using Garneno.Workflows.GlobalProtect;
using Microsoft.Extensions.DependencyInjection;

namespace Garneno.Workflows;

public static class ServiceCollectionExtensions
{
    public static IServiceCollection AddGarnenoWorkflows(this IServiceCollection services)
    {
        ArgumentNullException.ThrowIfNull(services);

        // The factory runs on first resolve, so workflows added after this call, such as by
        // AddGlobalProtect, are still included.
        services.AddSingleton<IWorkflowRegistry>(sp => new WorkflowRegistry(sp.GetServices<IGuidedWorkflow>()));

        return services;
    }

    public static IServiceCollection AddGlobalProtect(this IServiceCollection services)
    {
        ArgumentNullException.ThrowIfNull(services);

        services.AddSingleton<IGuidedWorkflow, GlobalProtectWorkflow>();

        return services;
    }
}
