namespace Garneno.App.ViewModels;

public enum ViewerIndexState
{
    /// <summary>The bounded index is still building.</summary>
    Indexing,
    /// <summary>
    /// Once Ready, search can address the built index.
    /// </summary>
    Ready,
    Failed,
}
