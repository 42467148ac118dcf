/*
 * Where the installed copy came from: unknown, standalone, or WinGet.
 */
namespace Garneno.App.UpdateCheck.Install;

public enum InstallProvenance
{
    Unknown,
    Standalone,
    WinGet,
}
