namespace Garneno.WindowsDump;

/// <summary>
/// What the debugger's analysis of one dump said, field by field; <see cref="SkipReason"/> is set
/// instead when no analysis ran.
/// </summary>
public sealed record DumpAnalysisResult
{
    public DumpFileInfo Dump { get; init; }
    public string? BugCheckCode { get; init; }
    public string? FaultingModule { get; init; }
    public string? ProbablyCausedBy { get; init; }
    public string? ExceptionCode { get; init; }
    public string? ExceptionName { get; init; }
    public string? ProcessName { get; init; }
    public string? FaultingThreadId { get; init; }
    public string? SymbolName { get; init; }
    public string? FailureBucketId { get; init; }
    public IReadOnlyList<string> StackFrames { get; init; } = [];
    public string? HangSummary { get; init; }

    /// <summary>The debugger's whole transcript.</summary>
    public string RawAnalyzeText { get; init; } = string.Empty;

    public IReadOnlyList<string> Warnings { get; init; } = [];
    public string? SkipReason { get; init; }
}
