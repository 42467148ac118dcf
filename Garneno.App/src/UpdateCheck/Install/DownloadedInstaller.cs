namespace Garneno.App.UpdateCheck.Install;

/// <summary>
/// An installer on disk as <see cref="IInstallerDownloader"/> fetched it, with the SHA-256 of
/// the bytes written (lower-case hex).
/// </summary>
internal sealed record DownloadedInstaller(string FilePath, string FileName, string Sha256, long SizeBytes)
{
    /// <summary>Removes the download; a file already gone or locked is left as is.</summary>
    public void Delete()
    {
        try
        {
            File.Delete(FilePath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }
}
