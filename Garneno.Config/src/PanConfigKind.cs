namespace Garneno.Config;

/// <summary>What kind of XML structure this document is.</summary>
public enum PanConfigKind
{
    /// <summary>A device/Panorama configuration: &lt;config&gt; at the root.</summary>
    Configuration = 0,

    /// <summary>A Panorama pushed shared policy: &lt;shared-policy&gt; at the root.</summary>
    PushedSharedPolicy = 1,
}
