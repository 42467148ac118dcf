namespace Garneno.Config;

/// <summary>Where a configuration's capture stamp was taken from.</summary>
public enum ConfigCaptureStampSource
{
    /// <summary>
    /// Zero default: an unset value reads as DocumentAttribute.
    /// </summary>
    DocumentAttribute = 0,

    FileName = 1,
}
