namespace Garneno.App.Viewer.Search;

/// <summary>
/// One progress report from a search scan: how far the scan has
/// got and how many hits it has found so far.
/// </summary>
public readonly record struct SearchScanProgress(long LinesScanned, long TotalLines,
    long HitsSoFar);
