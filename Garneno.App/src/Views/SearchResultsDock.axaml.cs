using Avalonia.Controls;
using Garneno.App.ViewModels;

namespace Garneno.App.Views;

/// <summary>
/// The dock at the foot of the file viewer. It has three tabs: Matches holds what the current
/// search found, Bookmarks holds the bookmarked lines, and Find-in-Files holds the hits of a
/// search across several files.
/// </summary>
public partial class SearchResultsDock : UserControl
{
    public SearchResultsDock()
    {
        InitializeComponent();
    }

    /// <summary>
    /// SelectedIndex is -1 whenever the list has no selection, such as after its rows are replaced
    /// or cleared, so the guard skips that case and only a real pick moves the view.
    /// </summary>
    private void OnMatchSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // Picking a match shows its line in the file above; the Matches list stays as it is.
        if (DataContext is RawFileReaderViewModel rawFileReader && MatchesList.SelectedIndex >= 0)
        {
            rawFileReader.LocateMatch(MatchesList.SelectedIndex);
        }
    }

    /// <summary>
    /// This skips when no Find-in-Files search exists, since that tab is hidden while
    /// HasFindInFiles is false.
    /// </summary>
    private void OnFindInFilesSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // Choosing a hit hands its index to Find-in-Files, which activates it.
        if (DataContext is RawFileReaderViewModel rawFileReader
            && rawFileReader.FindInFiles is { } findInFiles
            && FindInFilesList.SelectedIndex >= 0)
        {
            findInFiles.Activate(FindInFilesList.SelectedIndex);
        }
    }

    private void OnBookmarkSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // Picking a bookmark shows its line in the file above.
        if (DataContext is RawFileReaderViewModel rawFileReader && BookmarksList.SelectedIndex >= 0)
        {
            // The Bookmarks list binds no selected index, so each pick reaches the view model only
            // through this handler.
            rawFileReader.LocateBookmark(BookmarksList.SelectedIndex);
        }
    }
}
