/*
 * Queries a VBR 12.1 server by running cmdlets on a runspace the caller supplies, then maps each
 * returned PSObject to a model through PsObjectParser. Every cmdlet is invoked with null
 * parameters, so each runs with its defaults.
 */
using System.Diagnostics.CodeAnalysis;
using System.Management.Automation;

namespace Garneno.Workflows.Veeam.Adapters;

[ExcludeFromCodeCoverage(Justification = "Requires live VBR 12.1 PowerShell cmdlets; not unit-testable.")]
internal sealed class VBR121Adapter : IVeeamCmdletAdapter
{
    public VbrReleaseFamily SupportedFamily => VbrReleaseFamily.VBR121;

    public async Task<IReadOnlyList<VeeamServer>> GetServersAsync(IPsRunspace runspace, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(runspace);
        var raw = await runspace.InvokeAsync("Get-VBRServer", null, ct).ConfigureAwait(false);
        return raw.Select(PsObjectParser.ParseServer).ToList();
    }

    public async Task<IReadOnlyList<VeeamProxy>> GetProxiesAsync(IPsRunspace runspace, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(runspace);
        var vmware = await runspace.InvokeAsync("Get-VBRViProxy", null, ct).ConfigureAwait(false);
        // Hyper-V proxies are fetched after the VMware ones and appended behind them, so the
        // returned list keeps that order.
        var hyperv = await runspace.InvokeAsync("Get-VBRHvProxy", null, ct).ConfigureAwait(false);
        return vmware.Concat(hyperv).Select(PsObjectParser.ParseProxy).ToList();
    }

    public async Task<IReadOnlyList<VeeamRepository>> GetRepositoriesAsync(IPsRunspace runspace, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(runspace);
        // Uses Get-VBRRepository, as the VBR 13 adapter does; the VBR 12 adapter calls
        // Get-VBRBackupRepository instead.
        var raw = await runspace.InvokeAsync("Get-VBRRepository", null, ct).ConfigureAwait(false);
        return raw.Select(PsObjectParser.ParseRepository).ToList();
    }
}
