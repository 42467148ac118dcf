using Garneno.Agent.Tools;
using Garneno.Core.Models;

namespace Garneno.Agent;

/// <summary>
/// The loaded data a tool reads, plus the queues through which it hands
/// charts and artifacts back to the agent loop.
/// </summary>
public interface IAgentContext
{
    /// <summary>All loaded log sources.</summary>
    IReadOnlyList<LogSource> Sources { get; }

    /// <summary>All loaded log lines.</summary>
    IReadOnlyList<LogLine> Lines { get; }

    /// <summary>Templates mined from the loaded lines.</summary>
    IReadOnlyList<Template> Templates { get; }

    /// <summary>Entities extracted across all sources.</summary>
    IReadOnlyList<Entity> Entities { get; }

    /// <summary>The combined timeline of the loaded lines.</summary>
    IReadOnlyList<TimelineBucket> Timeline { get; }

    /// <summary>Queues a chart for the agent loop to emit.</summary>
    void QueueChart(ChartSpec spec);

    /// <summary>Returns and clears the queued charts.</summary>
    IReadOnlyList<ChartSpec> DrainCharts();

    /// <summary>Access to configuration for chat tools; none by default.</summary>
    IConfigChatAccessor Config => NullConfigChatAccessor.Instance;

    /// <summary>Load-time insights of loaded packet captures; none by default.</summary>
    IReadOnlyList<Garneno.Core.Insights.SourceCaptureInsights> CaptureInsights
        => Array.Empty<Garneno.Core.Insights.SourceCaptureInsights>();

    /// <summary>Queues an artifact for the agent loop to emit; ignored by default.</summary>
    void QueueArtifact(ArtifactSpec spec)
    {
    }

    /// <summary>Returns and clears the queued artifacts; none by default.</summary>
    IReadOnlyList<ArtifactSpec> DrainArtifacts() => Array.Empty<ArtifactSpec>();
}
