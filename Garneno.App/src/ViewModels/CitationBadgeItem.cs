namespace Garneno.App.ViewModels;

/// <summary>
/// A single citation badge in a chat message.
/// </summary>
public sealed record CitationBadgeItem(string SourceName, long LineNumber);
