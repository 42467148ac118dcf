/*
 * Runs ssh or scp with each argument passed separately through ArgumentList, so no shell quoting
 * is applied locally. Standard input is closed at once, so the process gets end-of-input instead
 * of waiting for typed input. Both output streams are drained while waiting, which keeps a full
 * pipe from stalling the child. A nonzero exit code is returned, not thrown, and cancellation
 * kills the process tree and rethrows.
 */
using System.Diagnostics;

namespace Garneno.Workflows.Veeam;

/// <summary>Runs the system's ssh or scp and returns when the process exits.</summary>
internal sealed class SshProcessRunner : ISshProcessRunner
{
    public async Task<SshProcessResult> RunAsync(string executable, IReadOnlyList<string> arguments, CancellationToken ct)
    {
        var start = new ProcessStartInfo(executable)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            RedirectStandardInput = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        foreach (var argument in arguments)
        {
            start.ArgumentList.Add(argument);
        }

        using var process = Process.Start(start)
            ?? throw new InvalidOperationException($"Could not start {executable}.");
        process.StandardInput.Close();
        // Both reads start before the wait so neither redirected pipe can fill and block the
        // process.
        var stdout = process.StandardOutput.ReadToEndAsync(ct);
        var stderr = process.StandardError.ReadToEndAsync(ct);
        try
        {
            await process.WaitForExitAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Killing the whole tree also ends any children that ssh or scp started before the
            // cancellation propagates.
            process.Kill(entireProcessTree: true);
            throw;
        }

        return new SshProcessResult(process.ExitCode, await stdout.ConfigureAwait(false), await stderr.ConfigureAwait(false));
    }
}
