namespace Garneno.App.Services;

/// <summary>Environment, registry, file and process access used to detect
/// the browser's default search provider, behind an interface for tests.</summary>
public interface ISearchProviderProbe
{
    bool IsWindows { get; }
    bool IsMacOS { get; }
    bool IsLinux { get; }

    /// <summary>
    /// Only reads from the current-user registry hive; returns null if the value is absent.
    /// </summary>
    string? ReadCurrentUserRegistryString(string keyPath, string valueName);
    string? GetEnvironmentVariable(string name);
    string GetFolderPath(Environment.SpecialFolder folder);
    IReadOnlyList<string> EnumerateDirectories(string path);
    Task<string?> ReadTextAsync(string path, CancellationToken cancellationToken);
    /// <summary>
    /// syncGuid selects the keyword row; returns null when no row matches.
    /// </summary>
    Task<ChromiumKeywordRow?> ReadChromiumKeywordAsync(string webDataPath, string syncGuid, CancellationToken cancellationToken);
    Task<string?> RunCaptureAsync(string fileName, IReadOnlyList<string> arguments, CancellationToken cancellationToken);
}

/// <summary>One row of a Chromium profile's <c>keywords</c> table (its "Web Data" database).</summary>
public sealed record ChromiumKeywordRow(string ShortName, string Keyword, string Url);
