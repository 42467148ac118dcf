using Garneno.Core.EventLogs;

namespace Garneno.Agent.Analysis;

/// <summary>
/// A reviewer's request to analyze one or more <c>EventLogs/</c> sources.
/// </summary>
public sealed record OsEventAnalysisRequest(
    IReadOnlyList<EventSourceDescriptor> Sources,
    EventTimeWindow Window,
    EventAnalysisIntent Intent,
    bool WebSearchEnabled);
