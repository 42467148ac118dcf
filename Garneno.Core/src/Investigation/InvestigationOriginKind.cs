namespace Garneno.Core.Investigation;

/// <summary>What an investigation handoff started from.</summary>
public enum InvestigationOriginKind
{
    Finding,
    Observation,
    Detector,
    LogLine,
    DumpAnalysis,
    SessionSummary,
    AssistantExchange,
}
