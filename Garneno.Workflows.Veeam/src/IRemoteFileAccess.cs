namespace Garneno.Workflows.Veeam;

/// <summary>
/// SMB-share file access to a Veeam server's log directory. Unlike IFileAccess
/// (which is scoped to a local folder the operator picked), this works against a
/// remote UNC path the operator may not have browsed in Explorer.
/// </summary>
internal interface IRemoteFileAccess
{
    /// <summary>
    /// Lists files in <paramref name="uncDirectory"/> whose names match any of
    /// <paramref name="patterns"/> (simple * wildcard) and whose last-write time
    /// falls within [from, to]. Returns full UNC paths of the matching files.
    /// </summary>
    Task<IReadOnlyList<string>> ListFilesAsync(
        string uncDirectory,
        IReadOnlyList<string> patterns,
        DateTimeOffset from,
        DateTimeOffset to,
        CancellationToken ct);

    /// <summary>
    /// Copies a single UNC file onto the local filesystem at
    /// <paramref name="destinationPath"/>, creating parent directories as needed.
    /// </summary>
    Task CopyFileAsync(string sourcePath, string destinationPath, CancellationToken ct);
}
