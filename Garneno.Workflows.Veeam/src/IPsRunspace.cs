/*
 * Abstracts a PowerShell session that a factory creates locally or for a remote computer with
 * optional credentials; commands run by name with optional named parameters and return PSObjects.
 */
using System.Management.Automation;

namespace Garneno.Workflows.Veeam;

public interface IPsRunspace : IAsyncDisposable
{
    bool IsOpen { get; }
    Task OpenAsync(CancellationToken ct = default);
    Task<IReadOnlyList<PSObject>> InvokeAsync(
        string command,
        IReadOnlyDictionary<string, object?>? parameters = null,
        CancellationToken ct = default);
}

public interface IPsRunspaceFactory
{
    IPsRunspace CreateLocal();
    IPsRunspace CreateRemote(string computerName, PSCredential? credential = null);
}
