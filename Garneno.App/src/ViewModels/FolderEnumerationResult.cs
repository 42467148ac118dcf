namespace Garneno.App.ViewModels;

/// <summary>
/// The outcome of walking a folder for its supported log files.
/// </summary>
/// <param name="Paths">The supported files found.</param>
/// <param name="LimitHit">
/// <see langword="true"/> when the walk stopped at its directory limit rather than finishing.
/// </param>
public sealed record FolderEnumerationResult(IReadOnlyList<string> Paths, bool LimitHit)
{
    /// <summary>The project files found during the walk, if any.</summary>
    public IReadOnlyList<string> ProjectPaths { get; init; } = Array.Empty<string>();
}
