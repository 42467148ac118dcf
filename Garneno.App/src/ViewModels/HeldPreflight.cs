using Garneno.Core.Analysis;
using Garneno.Core.Insights;
using Garneno.Core.Parsing;
using Garneno.Storage.Settings;
using Garneno.Workflows;

namespace Garneno.App.ViewModels;

/// <summary>
/// A loaded session whose AI analysis waits for the user ("Analyze Loaded Logs"): the session
/// context and the settings it was loaded with, the load generation it belongs to, the objective
/// sampled at load time, the guided workflow that started it (if any), the warnings the load
/// raised, the sidebar rows whose AI stage is pending, and the capture flows and insights found
/// while loading.
/// </summary>
public sealed record HeldPreflight(
    SessionContext Context,
    AppSettings Settings,
    int Generation,
    string? SampledObjective,
    IGuidedWorkflow? ActiveWorkflow,
    IReadOnlyList<AnalysisWarning> PipelineWarnings,
    IReadOnlyList<SourceDisplayItem> HeldRows,
    IReadOnlyList<PcapFlow> PcapFlows,
    IReadOnlyList<SourceCaptureInsights> CaptureInsights,
    int PcapSourceCount)
{
    /// <summary>The warnings the capture-flow aggregate raised (empty until it has run).</summary>
    public IReadOnlyList<AnalysisWarning> CaptureWarnings { get; init; } = [];
}
