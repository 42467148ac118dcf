namespace Garneno.App.Services;

/// <summary>Environment access used to locate editcap, behind an interface for tests.</summary>
public interface IEditcapProbe
{
    /// <summary>
    /// Platform flags let tests choose which search locations the editcap lookup walks.
    /// </summary>
    bool IsWindows { get; }
    bool IsMacOS { get; }
    string? GetEnvironmentVariable(string name);
    string GetFolderPath(Environment.SpecialFolder folder);
    bool FileExists(string path);
}
