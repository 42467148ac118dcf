/*
 * Wraps PowerShell runspaces behind IPsRunspace, either in this process with the default session
 * state or over WSMan to another computer. The factory does not open the runspace, so callers must
 * await OpenAsync before InvokeAsync. Each InvokeAsync builds a new single-command pipeline on the
 * shared runspace, and disposing the wrapper disposes the runspace.
 */
using System.Management.Automation;
using System.Management.Automation.Runspaces;

namespace Garneno.Workflows.Veeam;

/// <summary>Creates PowerShell runspaces in this process (local) or over WinRM (remote).</summary>
public sealed class PsRunspaceFactory : IPsRunspaceFactory
{
    private const string PowerShellShellUri = "http://schemas.microsoft.com/powershell/Microsoft.PowerShell";

    public IPsRunspace CreateLocal() =>
        new PsRunspace(RunspaceFactory.CreateRunspace(InitialSessionState.CreateDefault2()));

    public IPsRunspace CreateRemote(string computerName, PSCredential? credential = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(computerName);
        // The arguments select no SSL, port 5985 and the "/wsman" application path, together with
        // the PowerShell shell URI.
        var connection = new WSManConnectionInfo(false, computerName, 5985, "/wsman", PowerShellShellUri, credential);
        return new PsRunspace(RunspaceFactory.CreateRunspace(connection));
    }

    private sealed class PsRunspace(Runspace runspace) : IPsRunspace
    {
        public bool IsOpen => runspace.RunspaceStateInfo.State == RunspaceState.Opened;

        /// <summary>
        /// Runspace.Open blocks, so it runs on the thread pool; the token only stops it from
        /// starting if it is already cancelled.
        /// </summary>
        public Task OpenAsync(CancellationToken ct = default) => Task.Run(runspace.Open, ct);

        public async Task<IReadOnlyList<PSObject>> InvokeAsync(
            string command,
            IReadOnlyDictionary<string, object?>? parameters = null,
            CancellationToken ct = default)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(command);
            using var shell = PowerShell.Create();
            shell.Runspace = runspace;
            shell.AddCommand(command);
            // A null dictionary adds no parameters; each entry becomes a named parameter of the
            // one command.
            foreach (var (name, value) in parameters ?? new Dictionary<string, object?>())
            {
                shell.AddParameter(name, value);
            }

            // When the token fires, the pipeline is asked to stop; the registration is removed
            // once the invoke finishes.
            await using var stop = ct.Register(() => shell.BeginStop(null, null));
            var output = await shell.InvokeAsync().ConfigureAwait(false);
            // If the token fired, cancellation is raised here even when the invoke returned some
            // output.
            ct.ThrowIfCancellationRequested();
            // A command that wrote errors and no output failed; partial output is kept.
            if (output.Count == 0 && shell.Streams.Error.Count > 0)
            {
                // Only the first error record is reported; its exception, if any, becomes the
                // inner exception.
                throw new InvalidOperationException(
                    $"{command} failed: {shell.Streams.Error[0]}", shell.Streams.Error[0].Exception);
            }

            return output.ToList();
        }

        public ValueTask DisposeAsync()
        {
            runspace.Dispose();
            return ValueTask.CompletedTask;
        }
    }
}
