namespace Garneno.App.ViewModels;

/// <summary>
/// Provides event data when the user requests help for a specific topic.
/// </summary>
public sealed class HelpRequestedEventArgs : EventArgs
{
    /// <summary>
    /// Initializes a new instance of the <see cref="HelpRequestedEventArgs"/> class.
    /// </summary>
    /// <param name="topic">The help topic to display.</param>
    public HelpRequestedEventArgs(string topic)
    {
        // Kept exactly as passed, so whatever topic string the caller supplies reaches the handler
        // unchanged.
        Topic = topic;
    }

    /// <summary>Gets the help topic identifier.</summary>
    public string Topic { get; }
}
