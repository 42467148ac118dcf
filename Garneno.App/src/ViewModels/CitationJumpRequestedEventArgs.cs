namespace Garneno.App.ViewModels;

/// <summary>
/// Raised by <see cref="MainWindowViewModel"/> when the user clicks a citation badge in
/// the chat. <see cref="MainWindow"/> switches to the Log Explorer tab, selects the named
/// source, and scrolls that line into view.
/// </summary>
public sealed class CitationJumpRequestedEventArgs : EventArgs
{
    /// <summary>The citation's source name, possibly unresolved — the handler checks.</summary>
    public CitationJumpRequestedEventArgs(string sourceName, long lineNumber)
    {
        // Stored as given; resolving the name against loaded sources is left to the handler.
        SourceName = sourceName;
        LineNumber = lineNumber;
    }

    public string SourceName { get; }

    public long LineNumber { get; }
}
