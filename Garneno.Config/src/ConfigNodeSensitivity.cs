namespace Garneno.Config;

/// <summary>How sensitive the content of a configuration node is.</summary>
public enum ConfigNodeSensitivity
{
    /// <summary>
    /// Zero default: an unset value reads as the least sensitive level, Structural.
    /// </summary>
    Structural = 0,

    Identity = 1,

    Secret = 2,
}
