namespace Garneno.App.Services;

/// <summary>
/// The production <see cref="IEditcapProbe"/>. Every member is a one-line
/// wrapper around a BCL call, with no branching logic of its own.
/// </summary>
public sealed class SystemEditcapProbe : IEditcapProbe
{
    public bool IsWindows => OperatingSystem.IsWindows();

    public bool IsMacOS => OperatingSystem.IsMacOS();

    public string? GetEnvironmentVariable(string name) => Environment.GetEnvironmentVariable(name);

    public string GetFolderPath(Environment.SpecialFolder folder) => Environment.GetFolderPath(folder);

    public bool FileExists(string path) => File.Exists(path);
}
