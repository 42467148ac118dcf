using System;

namespace Garneno.Core.Analysis
{
    /// <summary>Per-call synthesis parameters the orchestrator stamps; kept synthesis-agnostic.</summary>
    public sealed record SynthesisRunContext(
        string Trigger,
        string ResolvedModelId,
        DateTimeOffset? CatalogUpdatedUtc,
        SynthesisImprovementBudget? ImprovementBudget = null);

    /// <summary>What one synthesis call cost and produced; fed to the observer emission (never to the model).</summary>
    public sealed record SynthesisProvenance(
        string ModelId,
        int InputTokens,
        int OutputTokens,
        int CachedInputTokens,
        double DurationMs,
        int PromptChars,
        int TemplateCount,
        int ExampleLineCount,
        string Trigger,
        DateTimeOffset? CatalogUpdatedUtc,
        int? PromptVersion = null);
}
