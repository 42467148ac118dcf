namespace Garneno.Core.Models;

/// <summary>Severity of an analysis finding, least to most severe.</summary>
public enum FindingSeverity
{
    Info = 0,
    Notice = 1,
    Warning = 2,
    Error = 3,
    Critical = 4,

    Informational = Info,
    Warn = Warning,
}
