/*
 * Contract for one VBR release family: each query method runs cmdlets on a caller-supplied
 * runspace and returns parsed server, proxy or repository lists.
 */
namespace Garneno.Workflows.Veeam.Adapters;

internal interface IVeeamCmdletAdapter
{
    VbrReleaseFamily SupportedFamily { get; }
    Task<IReadOnlyList<VeeamServer>> GetServersAsync(IPsRunspace runspace, CancellationToken ct = default);
    Task<IReadOnlyList<VeeamProxy>> GetProxiesAsync(IPsRunspace runspace, CancellationToken ct = default);
    Task<IReadOnlyList<VeeamRepository>> GetRepositoriesAsync(IPsRunspace runspace, CancellationToken ct = default);
}
