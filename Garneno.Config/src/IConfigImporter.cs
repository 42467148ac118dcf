namespace Garneno.Config;

/// <summary>
/// Stages uploaded configuration files into transient ConfigSources. Size cap and format
/// validation live at this boundary, before a parser ever sees the bytes, so the session's memory
/// bound is enforced in one place regardless of which parser implementation sits behind it.
/// </summary>
public interface IConfigImporter
{
    Task<ConfigSource> ImportFileAsync(
        string path,
        string? displayName = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The caller supplies byteLength, and the size cap is checked against it before parsing, so it
    /// has to match what the stream actually holds.
    /// </summary>
    Task<ConfigSource> ImportStreamAsync(
        Stream stream,
        string filePath,
        string displayName,
        long byteLength,
        CancellationToken cancellationToken = default);
}
