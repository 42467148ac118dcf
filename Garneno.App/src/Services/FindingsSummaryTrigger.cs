namespace Garneno.App.Services;

/// <summary>What asked the Findings Summary to be generated.</summary>
public enum FindingsSummaryTrigger
{
    /// <summary>
    /// PassCompleted and AppendThreshold come from the analysis itself; ManualRefresh is the user's
    /// own request.
    /// </summary>
    PassCompleted,
    AppendThreshold,
    ManualRefresh,
}
