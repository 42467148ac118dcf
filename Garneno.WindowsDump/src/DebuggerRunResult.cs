namespace Garneno.WindowsDump;

/// <summary>Exit code and output of a debugger run; <see cref="TimedOut"/> when it was killed at its timeout.</summary>
public sealed record DebuggerRunResult(int ExitCode, string StandardOutput, string StandardError, bool TimedOut);
