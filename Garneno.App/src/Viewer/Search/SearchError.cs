namespace Garneno.App.Viewer.Search;

/// <summary>Why a search could not run or stopped (an invalid pattern, a regex timeout), with
/// the line it stopped at when there is one (-1 otherwise). The viewer shows
/// <see cref="Message"/> and keeps running.</summary>
public sealed record SearchError(string Message, long Line = -1);
