namespace Garneno.App.UpdateCheck.Install;

/// <summary>
/// Bytes of the installer received so far; <see cref="TotalBytes"/> is null when the server
/// sent no length.
/// </summary>
public readonly record struct DownloadProgress(long BytesReceived, long? TotalBytes)
{
    public double? Fraction => TotalBytes is > 0 ? (double)BytesReceived / TotalBytes.Value : null;
}
