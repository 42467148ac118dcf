namespace Garneno.App.Viewer.Search;

/// <summary>One match of a viewer search: the 0-based line, the column it starts at and its
/// length in characters.</summary>
public readonly record struct SearchHit(long LineNumber, int StartColumn, int Length);
