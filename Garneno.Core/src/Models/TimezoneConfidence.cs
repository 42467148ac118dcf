namespace Garneno.Core.Models;

/// <summary>How sure Garneno is of a source's timezone, from none to certain.</summary>
public enum TimezoneConfidence
{
    None,
    Unparsed,
    Default,
    Inferred,
    Low,
    Medium,
    High,
    Certain,
}
