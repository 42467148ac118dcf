namespace Garneno.Core.Models;

/// <summary>What a finding card speaks about.</summary>
public enum CardScope
{
    File,
    CrossSource,
    Report,
    ThisDump,
}
