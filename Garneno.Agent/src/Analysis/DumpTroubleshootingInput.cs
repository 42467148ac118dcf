namespace Garneno.Agent.Analysis;

/// <summary>
/// Fields taken from debugger analysis output of a crash or hang dump.
/// </summary>
public sealed record DumpTroubleshootingInput(
    string? KindLabel,
    string? BugCheckCode,
    string? FaultingModule,
    string? ProbablyCausedBy,
    string? ExceptionCode,
    string? ExceptionName,
    string? ProcessName,
    string? FaultingThreadId,
    string? SymbolName,
    string? FailureBucketId,
    IReadOnlyList<string> StackFrames,
    string? HangSummary,
    string? RawAnalyzeText,
    IReadOnlyList<string> Warnings);
