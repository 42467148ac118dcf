using Garneno.Correlation;

namespace Garneno.Agent.Tools;

/// <summary>
/// Composition root for built-in analysis tools. Each call instantiates a fresh
/// set so the same DI container works across multiple capture windows without
/// cross-window contamination.
/// </summary>
public static class AgentToolCatalog
{
    /// <summary>
    /// All 27 default tools in registration order.
    /// </summary>
    public static IReadOnlyList<IAgentTool> CreateAll(
        ICapabilityManifestSource manifestSource,
        ICorrelationService correlation)
    {
        // Both checks run before any tool is built, so a null argument fails before any tool
        // exists.
        ArgumentNullException.ThrowIfNull(manifestSource);
        ArgumentNullException.ThrowIfNull(correlation);

        // Every call returns new instances, so tools holding state never share it between capture
        // windows. Order matters: with a duplicate name, the registry keeps the later tool.
        return
        [
            new SearchTool(),
            new GetLinesTool(),
            new FilterTool(),
            new CountByTemplateTool(),
            new ListEntitiesTool(),
            new ListSharedEntitiesTool(),
            new FindCorrelatedEventsTool(),
            new SummarizeClusterTool(),
            new FindCausalChainTool(correlation),
            new AnalyzeTimeWindowTool(),
            new PlotTimelineTool(),
            new ShowChartTool(),
            new ChartEventTimelineTool(),
            new ExportReportTool(),
            new ExportCsvTool(),
            new SaveChartPngTool(),
            new GetSourceTimezoneTool(),
            new ConvertTimeTool(),
            new GetCapabilitiesTool(manifestSource),
            new FindRuleTool(),
            new ShowObjectUsageTool(),
            new GetConfigNodeTool(),
            new GetCaptureInsightsTool(),
            new GetTopTalkersTool(),
            new GetMacOwnershipBreakdownTool(),
            new GetThroughputTimelineTool(),
            new GetInterestingObservationsTool(),
        ];
    }
}
