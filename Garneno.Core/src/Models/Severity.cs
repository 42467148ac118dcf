namespace Garneno.Core.Models;

/// <summary>
/// Severity of one log line, ordered from least to most severe (stores compare it as an
/// integer). The second names are the spellings other formats use for the same level.
/// </summary>
public enum Severity
{
    Trace = 0,
    Debug = 1,
    Info = 2,
    Warn = 3,
    Error = 4,
    Critical = 5,

    Hint = Trace,
    Information = Info,
    Warning = Warn,
    Fatal = Critical,
}
