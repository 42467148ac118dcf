namespace Garneno.App.Services;

/// <summary>
/// Result of probing for the Wireshark <c>editcap</c> CLI tool on disk.
/// </summary>
public sealed record EditcapAvailability(
    bool IsInstalled,
    string EditcapPath);
