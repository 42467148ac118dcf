namespace Garneno.Workflows.Veeam;

/// <summary>
/// Seams the SSH/SCP log-collection path (VeeamFleetService.CollectViaSshAsync) away
/// from real process spawning so it can be unit-tested with a fake that returns canned
/// exit codes and stdout. RunAsync resolves when the process exits (it must NOT block
/// on shutdown of stdin only -- callers rely on it returning so an embedded 'exit'
/// command is never stranded waiting for more input); the caller enforces its own
/// overall timeout around the whole sequence.
/// </summary>
internal interface ISshProcessRunner
{
    /// <summary>
    /// The returned result carries the exit code and stdout that the caller inspects; cancellation
    /// comes only through the token.
    /// </summary>
    Task<SshProcessResult> RunAsync(string executable, IReadOnlyList<string> arguments, CancellationToken ct);
}
