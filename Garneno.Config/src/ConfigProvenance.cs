namespace Garneno.Config;

/// <summary>Which kind of export a configuration came from.</summary>
public enum ConfigProvenance
{
    /// <summary>
    /// Zero default, so an unset provenance reads as Unknown.
    /// </summary>
    Unknown = 0,

    RunningConfig = 1,

    MergedConfig = 2,

    PushedSharedPolicy = 3,
}
