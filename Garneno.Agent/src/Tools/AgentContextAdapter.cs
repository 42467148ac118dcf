/*
 * Copies a session context's collections, plus the caller-supplied lines, into read-only
 * properties that tools read. It also keeps two lists where tools queue charts and artifacts for
 * the host to collect. Each drain hands back everything queued since the previous drain and
 * empties that list. A null capture-insights list is replaced with an empty array, and a null
 * config with the shared null accessor, so tools can read both without null checks.
 */
using Garneno.Core.Analysis;
using Garneno.Core.Insights;
using Garneno.Core.Models;

namespace Garneno.Agent.Tools;

/// <summary>
/// Adapts a <see cref="SessionContext"/> for the
/// agent's tool layer. Holds per-turn chart/artifact queues so the host can drain
/// generated output without coupling the tools to the UI state.
/// </summary>
public sealed class AgentContextAdapter : IAgentContext
{
    /// <summary>
    /// Queued charts stay here in insertion order until DrainCharts takes them.
    /// </summary>
    private readonly List<ChartSpec> _chartQueue = [];
    private readonly List<ArtifactSpec> _artifactQueue = [];

    /// <param name="config">The session's loaded firewall configs; null when the host has none.</param>
    public AgentContextAdapter(SessionContext context, IReadOnlyList<LogLine> lines, IConfigChatAccessor? config = null)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(lines);

        Sources = context.Sources;
        Lines = lines;
        Templates = context.Templates;
        Entities = context.Entities;
        Timeline = context.Timeline;
        // The context may hold null capture insights; an empty array stands in for it.
        CaptureInsights = context.CaptureInsights ?? Array.Empty<SourceCaptureInsights>();
        // A missing config becomes NullConfigChatAccessor.Instance rather than null.
        Config = config ?? NullConfigChatAccessor.Instance;
    }

    public IReadOnlyList<LogSource> Sources { get; }
    public IReadOnlyList<LogLine> Lines { get; }
    public IReadOnlyList<Template> Templates { get; }
    public IReadOnlyList<Entity> Entities { get; }
    public IReadOnlyList<TimelineBucket> Timeline { get; }
    public IReadOnlyList<SourceCaptureInsights> CaptureInsights { get; }

    public IConfigChatAccessor Config { get; }

    public void QueueChart(ChartSpec spec)
    {
        ArgumentNullException.ThrowIfNull(spec);
        _chartQueue.Add(spec);
    }

    public IReadOnlyList<ChartSpec> DrainCharts()
    {
        // An empty queue returns the shared empty array without allocating.
        if (_chartQueue.Count == 0)
            return Array.Empty<ChartSpec>();
        // The queue is copied before Clear so the returned list keeps its items. For example,
        // queuing A then B makes the next drain return [A, B] and the one after return empty.
        var snapshot = _chartQueue.ToArray();
        _chartQueue.Clear();
        return snapshot;
    }

    public void QueueArtifact(ArtifactSpec spec)
    {
        ArgumentNullException.ThrowIfNull(spec);
        _artifactQueue.Add(spec);
    }

    /// <summary>
    /// This follows the same snapshot-then-clear rule as DrainCharts, applied to artifacts.
    /// </summary>
    public IReadOnlyList<ArtifactSpec> DrainArtifacts()
    {
        if (_artifactQueue.Count == 0)
            return Array.Empty<ArtifactSpec>();
        var snapshot = _artifactQueue.ToArray();
        _artifactQueue.Clear();
        return snapshot;
    }
}
