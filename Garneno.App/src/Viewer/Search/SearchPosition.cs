namespace Garneno.App.Viewer.Search;

/// <summary>
/// A position in the document, addressed by line and column within that line.
/// </summary>
public readonly record struct SearchPosition(long Line, int Column);
