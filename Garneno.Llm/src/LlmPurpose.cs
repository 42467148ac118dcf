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

/// <summary>Sorts purposes into the user-facing ones that run on the main model and the background ones.</summary>
public static class LlmPurposeClassifier
{
    /// <summary>
    /// True for the purposes that run on the main model unless pinned (chat, analysis, summary,
    /// report); the background purposes fall back to the catalog's default for them.
    /// </summary>
    public static bool IsPrimaryPurpose(LlmPurpose purpose) => purpose is LlmPurpose.Interactive or LlmPurpose.ChatAgent
        or LlmPurpose.FirstPass or LlmPurpose.Analysis or LlmPurpose.AnalysisNarrative or LlmPurpose.Exhaustive
        or LlmPurpose.FindingsSummary or LlmPurpose.ReportSynthesis;
}
