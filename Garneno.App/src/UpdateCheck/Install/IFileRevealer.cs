namespace Garneno.App.UpdateCheck.Install;

/// <summary>Shows a file in its own folder.</summary>
public interface IFileRevealer
{
    /// <summary>
    /// Returns false when the file could not be shown.
    /// </summary>
    bool Reveal(string filePath);
}
