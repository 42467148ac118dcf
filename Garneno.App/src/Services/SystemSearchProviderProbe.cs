using System.Diagnostics;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace Garneno.App.Services;

/// <summary>
/// The real <see cref="ISearchProviderProbe"/>: current-user registry, environment, profile
/// files, a read-only copy of a Chromium "Web Data" database, and short helper processes
/// (bounded by a timeout read from <see cref="TimeProvider"/>).
/// </summary>
public sealed partial class SystemSearchProviderProbe : ISearchProviderProbe
{
    private static readonly TimeSpan CaptureTimeout = TimeSpan.FromSeconds(5);
    private readonly ILogger<SystemSearchProviderProbe> _logger;
    private readonly TimeProvider _time;

    public SystemSearchProviderProbe(ILogger<SystemSearchProviderProbe> logger, TimeProvider time)
    {
        _logger = logger;
        _time = time;
    }

    public bool IsWindows => OperatingSystem.IsWindows();
    public bool IsMacOS => OperatingSystem.IsMacOS();
    public bool IsLinux => OperatingSystem.IsLinux();

    public string? ReadCurrentUserRegistryString(string keyPath, string valueName)
    {
        if (!OperatingSystem.IsWindows()) return null;
        using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(keyPath, writable: false);
        return key?.GetValue(valueName) as string;
    }

    public string? GetEnvironmentVariable(string name) => Environment.GetEnvironmentVariable(name);

    public string GetFolderPath(Environment.SpecialFolder folder) => Environment.GetFolderPath(folder);

    public IReadOnlyList<string> EnumerateDirectories(string path)
        => Directory.Exists(path) ? Directory.GetDirectories(path) : [];

    public async Task<string?> ReadTextAsync(string path, CancellationToken cancellationToken)
        => File.Exists(path) ? await File.ReadAllTextAsync(path, cancellationToken).ConfigureAwait(false) : null;

    public async Task<ChromiumKeywordRow?> ReadChromiumKeywordAsync(string webDataPath, string syncGuid, CancellationToken cancellationToken)
    {
        if (!File.Exists(webDataPath)) return null;
        // The browser keeps the database open and locked while it runs, so a copy is read.
        var copy = Path.Combine(Path.GetTempPath(), $"garneno-webdata-{Guid.NewGuid():N}.db");
        try
        {
            File.Copy(webDataPath, copy);
            await using var connection = new SqliteConnection($"Data Source={copy};Mode=ReadOnly;Pooling=False");
            await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
            await using var command = connection.CreateCommand();
            command.CommandText = "SELECT short_name, keyword, url FROM keywords WHERE sync_guid = $guid LIMIT 1";
            command.Parameters.AddWithValue("$guid", syncGuid);
            await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            return await reader.ReadAsync(cancellationToken).ConfigureAwait(false)
                ? new ChromiumKeywordRow(reader.GetString(0), reader.GetString(1), reader.GetString(2))
                : null;
        }
        catch (Exception ex) when (ex is SqliteException or IOException or UnauthorizedAccessException)
        {
            LogProbeFailed(_logger, webDataPath, ex);
            return null;
        }
        finally
        {
            try { File.Delete(copy); } catch (IOException) { }
        }
    }

    public async Task<string?> RunCaptureAsync(string fileName, IReadOnlyList<string> arguments, CancellationToken cancellationToken)
    {
        var startInfo = new ProcessStartInfo(fileName) { RedirectStandardOutput = true, UseShellExecute = false, CreateNoWindow = true };
        foreach (var argument in arguments) startInfo.ArgumentList.Add(argument);
        using var timeout = new CancellationTokenSource(CaptureTimeout, _time);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeout.Token);
        try
        {
            using var process = Process.Start(startInfo);
            if (process is null) return null;
            var output = await process.StandardOutput.ReadToEndAsync(linked.Token).ConfigureAwait(false);
            await process.WaitForExitAsync(linked.Token).ConfigureAwait(false);
            return process.ExitCode == 0 ? output : null;
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException
                                       || (ex is OperationCanceledException && !cancellationToken.IsCancellationRequested))
        {
            LogProbeFailed(_logger, fileName, ex);
            return null;
        }
    }

    [LoggerMessage(EventId = 1, Level = LogLevel.Debug, Message = "Search provider probe could not read {Source}")]
    private static partial void LogProbeFailed(ILogger logger, string source, Exception ex);
}
