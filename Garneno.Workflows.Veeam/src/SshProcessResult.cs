namespace Garneno.Workflows.Veeam;

/// <summary>Exit code and output of one ssh or scp run.</summary>
internal sealed record SshProcessResult(int ExitCode, string StandardOutput, string StandardError);
