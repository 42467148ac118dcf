using Garneno.Projects;
using Garneno.Storage;
using Garneno.Storage.Secrets;
using Garneno.WindowsDump;
using Garneno.Workflows;
using Garneno.Workflows.Veeam;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;

namespace Garneno.App.Bench;

/// <summary>
/// The distilled host the load bench builds: the bench's OWN mini host — NOT
/// <c>HostFactory.CreateHost()</c> (it would alias the real DB and catalog) and NOT <c>App.CreateHost</c>
/// (it constructs its own <c>SecretStore</c>, which touches the OS keychain). Holds EXACTLY what the measured
/// chain needs: <c>GarnenoDataRoots</c>, an in-memory credential store, an injected fake LLM provider, the
/// transport factory, and an in-memory audit-log capture (so audit-row parity is observable).
/// </summary>
/// <param name="Host">The built host; disposed when the bench is done.</param>
/// <param name="Roots">Keep for the bench's lifetime — the per-mode <see cref="SynthWorkload"/> exports into <c>Roots.BackendsDirectory</c>.</param>
/// <param name="FakeLlm">The injected fake LLM provider.</param>
/// <param name="TransportFactory">The transport factory the AI-subtarget path resolves.</param>
/// <param name="Credentials">The in-memory credential store.</param>
/// <param name="AuditLog">The audit log whose rows the parity check covers.</param>
internal sealed record LoadBenchHostHandles(
    IHost Host,
    GarnenoDataRoots Roots,
    BenchFakeLlmProvider FakeLlm,
    BenchLlmTransportFactory TransportFactory,
    BenchInMemoryCredentialStore Credentials,
    BenchAuditLog AuditLog) : IDisposable
{
    /// <summary>
    /// Disposing the host disposes only the services it built. Roots and the other handles are not
    /// disposed here, so anything the bench exported into the backends directory stays on disk
    /// after the bench finishes.
    /// </summary>
    public void Dispose() => Host.Dispose();
}
