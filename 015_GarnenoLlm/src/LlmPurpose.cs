namespace Garneno.Llm;

/// <summary>
/// What an LLM call is for. Purpose-routed calls pick their model, thinking budget and effort from
/// <see cref="PurposeOverrides"/> and the catalog's per-purpose defaults; the name is the settings key.
/// </summary>
public enum LlmPurpose
{
    Interactive,
    ChatAgent,
    Triage,
    Classify,
    LogTypeDetection,
    TypeDetection,
    ShapeDetection,
    PlaybookSynthesis,
    PackSynthesis,
    SynthesisWarm,
    FirstPass,
    FirstPassDraft,
    Analysis,
    AnalysisNarrative,
    Exhaustive,
    ExhaustiveAnalysisBatch,
    FindingsSummary,
    ReportSynthesis,
    ProfileGeneration,
    TicketWorkflow,
    TaglineGeneration,
    Privacy,
}

/// <summary>Reasoning effort, from the least thinking to the most.</summary>
public enum LlmEffort
{
    Low,
    Medium,
    High,
    XHigh,
    Max,
}
