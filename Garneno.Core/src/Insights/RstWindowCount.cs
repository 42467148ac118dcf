namespace Garneno.Core.Insights;

/// <summary>The count of RSTs recorded for one window.</summary>
public sealed record RstWindowCount(int Window, long Resets);
