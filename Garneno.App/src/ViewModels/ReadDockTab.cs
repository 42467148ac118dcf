namespace Garneno.App.ViewModels;

/// <summary>The tabs of the reader's results dock, in the order the dock shows them.</summary>
public enum ReadDockTab
{
    Matches,
    Bookmarks,
    FindInFiles,
}
