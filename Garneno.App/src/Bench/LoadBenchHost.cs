using System;
using Garneno.Core.Audit;
using Garneno.Llm;
using Garneno.Storage;
using Garneno.Storage.Credentials;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using AppServicesNamespace = Garneno.App.Services;

namespace Garneno.App.Bench;

internal static class LoadBenchHost
{
    /// <summary>
    /// The single host-construction helper for every bench mode: a shared roots instance, the bench
    /// fake/transport/credential/audit singletons, <see cref="Program.ConfigureGarnenoServices"/>, and
    /// the bench no-op confirmer override. The caller owns the returned host's lifetime.
    /// <paramref name="useRealTransport"/> = true: the bench transport/credential singletons are NOT
    /// registered, so host resolution falls back to the product's own transport while
    /// <see cref="BenchAuditLog"/> stays registered for the evidence harvester.
    /// </summary>
    public static LoadBenchHostHandles Build(
        GarnenoDataRoots roots,
        BenchFakeLlmLatencies? latencies = null,
        bool useRealTransport = false)
    {
        ArgumentNullException.ThrowIfNull(roots);

        // The fake and its transport are created even in real-transport mode, so the returned
        // handles are never null.
        var fake = new BenchFakeLlmProvider(latencies);
        var transport = new BenchLlmTransportFactory(fake);
        var credentials = BenchInMemoryCredentialStore.CreateSeeded();
        var auditLog = new BenchAuditLog();

        var builder = Host.CreateApplicationBuilder(Array.Empty<string>());
        // Product registrations go in first, so the bench singletons added below come later and
        // are the ones a single-service resolve returns.
        Program.ConfigureGarnenoServices(builder, roots);

        // Real-transport mode registers no bench transport/credential; otherwise the bench
        // fake/credential singletons are used.
        if (!useRealTransport)
        {
            builder.Services.AddSingleton<ILlmTransportFactory>(transport);
            builder.Services.AddSingleton<ICredentialStore>(credentials);
        }

        // The audit log is registered in both modes so the harvester can always read the load
        // telemetry.
        builder.Services.AddSingleton<IAuditLog>(auditLog);

        builder.Services.AddSingleton<AppServicesNamespace.IArchiveImportConfirmer,
            BenchArchiveImportConfirmer>();

        return new LoadBenchHostHandles(builder.Build(), roots, fake, transport, credentials, auditLog);
    }
}
