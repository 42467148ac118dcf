namespace Garneno.Llm;

/// <summary>
/// Per-purpose settings the transport applies to purpose-routed calls, keyed by
/// <see cref="LlmPurpose"/> name: the pinned model, the thinking budget in tokens (0 = no thinking)
/// and the reasoning effort.
/// </summary>
public sealed record PurposeOverrides(
    IReadOnlyDictionary<string, string> Models,
    IReadOnlyDictionary<string, int> ThinkingBudgets)
{
    public static PurposeOverrides None { get; } = new(
        new Dictionary<string, string>(StringComparer.Ordinal),
        new Dictionary<string, int>(StringComparer.Ordinal));

    public IReadOnlyDictionary<string, LlmEffort> ThinkingEfforts { get; init; } =
        new Dictionary<string, LlmEffort>(StringComparer.Ordinal);

    /// <summary>The pinned model for a purpose, or null.</summary>
    public string? ModelFor(LlmPurpose purpose) =>
        Models.TryGetValue(purpose.ToString(), out var model) && !string.IsNullOrWhiteSpace(model) ? model : null;

    /// <summary>The thinking budget for a purpose, or null when none is set.</summary>
    public int? ThinkingBudgetFor(LlmPurpose purpose) =>
        ThinkingBudgets.TryGetValue(purpose.ToString(), out var budget) ? budget : null;

    /// <summary>The reasoning effort for a purpose, or null.</summary>
    public LlmEffort? EffortFor(LlmPurpose purpose) =>
        ThinkingEfforts.TryGetValue(purpose.ToString(), out var effort) ? effort : null;
}
