namespace Garneno.App.UpdateCheck.Install;

/// <summary>
/// Every upgrade path outcome, so the UI can report the right message for
/// each: "installer downloaded, signed, and launched" /
/// "installer downloaded; verification failed; not launched" /
/// "opening download in browser" / "open WinGet" — a hash-verified
/// download that merely opens a page is NEVER reported as an install.
/// </summary>
public enum UpgradeStatus
{
    /// <summary>Downloaded, hash-verified, Authenticode-verified, and
    /// handed to the operating system's process launcher.</summary>
    Launched,

    /// <summary>Downloaded and hash-verified, but Authenticode verification
    /// did not approve a launch — the downloaded file was shown in its own
    /// folder instead.</summary>
    Revealed,

    /// <summary>The plan's capability is <see cref="UpgradeCapability.PackageManaged"/>;
    /// nothing was downloaded or launched because the detected install
    /// owner already has its own supported upgrade mechanism (WinGet).</summary>
    Refused,

    /// <summary>Any failure before a launch/reveal attempt or a launch/
    /// reveal process error — nothing was, or could safely be, applied.</summary>
    Failed,

    /// <summary>
    /// The user cancelled; like Failed, nothing was applied.
    /// </summary>
    Cancelled,
}
