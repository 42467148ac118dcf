namespace Garneno.WindowsDump;

/// <summary>One debugger run: open <see cref="DumpPath"/>, run <see cref="Commands"/> with <see cref="SymbolPath"/>, quit.</summary>
public sealed record DebuggerRunRequest(
    string DebuggerPath,
    string DumpPath,
    string Commands,
    string SymbolPath,
    TimeSpan Timeout);
