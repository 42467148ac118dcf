using System.Collections.Generic;

namespace Garneno.Llm;

/// <summary>
/// Static token-based effort resolver for the LLM provider layer.
/// </summary>
public static class LlmEffortResolver
{
    /// <summary>
    /// Resolves the effort level for a purpose using a two-tier lookup:
    /// per-purpose override overrides global default.
    /// </summary>
    /// <param name="purpose">The LLM purpose to resolve effort for.</param>
    /// <param name="globalEffort">
    /// The global effort level, used when no per-purpose override exists.
    /// </param>
    /// <param name="purposeEffortOverrides">
    /// Per-purpose overrides keyed on <see cref="LlmPurpose"/> name (e.g.
    /// <c>"ClassCompletion"</c>).
    /// A present override whose value is not a valid <see cref="LlmEffort"/> name
    /// resolves to <c>null</c>.
    /// </param>
    /// <returns>
    /// The resolved effort level, or <c>null</c> when no value applies and the
    /// provider should fall back to its default.
    /// </returns>
    public static LlmEffort? Resolve(
        LlmPurpose purpose,
        LlmEffort? globalEffort,
        IReadOnlyDictionary<string, string> purposeEffortOverrides)
    {
        // A null dictionary throws, but an empty one is valid and yields the global effort.
        ArgumentNullException.ThrowIfNull(purposeEffortOverrides);

        // Per-purpose override takes priority
        if (purposeEffortOverrides.TryGetValue(purpose.ToString(), out var purposeRaw))
        {
            // An override that is present but invalid returns null. It does not fall back to
            // globalEffort, so a misspelled per-purpose value switches the purpose to the provider
            // default.
            return ParseEffort(purposeRaw);
        }

        // This may itself be null, meaning the provider default applies.
        return globalEffort;
    }

    /// <summary>
    /// Maps a resolved <see cref="LlmEffort"/> level to its fixed
    /// thinking-budget token count.
    /// </summary>
    public static int ToBudgetTokens(LlmEffort effort) => effort switch
    {
        LlmEffort.Low     => 1024,
        LlmEffort.Medium  => 4096,
        LlmEffort.High    => 16384,
        LlmEffort.XHigh   => 24576,
        LlmEffort.Max     => 32768,
        _                 => 4096   // Medium is the honored default
    };

    /// <summary>
    /// Maps a thinking-budget token count to an <see cref="LlmEffort"/> level:
    /// below 5000 is <see cref="LlmEffort.Low"/>, below 16000 is
    /// <see cref="LlmEffort.Medium"/>, below 28000 is <see cref="LlmEffort.High"/>,
    /// and anything else is <see cref="LlmEffort.Max"/>.
    /// </summary>
    internal static LlmEffort BudgetToEffortEnum(int budget) => budget switch
    {
        < 5000  => LlmEffort.Low,
        < 16000 => LlmEffort.Medium,
        < 28000 => LlmEffort.High,
        _       => LlmEffort.Max
    };

    /// <summary>
    /// Parses a string value (from user-configured string dictionary or serialized config)
    /// into an <see cref="LlmEffort"/>.
    /// Comparison is case-sensitive and exact — callers must pass the canonical form.
    /// Returns <c>null</c> if the string does not match any known effort level.
    /// </summary>
    public static LlmEffort? ParseEffort(string raw) => raw switch
    {
        "Low"     => LlmEffort.Low,
        "Medium"  => LlmEffort.Medium,
        "High"    => LlmEffort.High,
        "XHigh"   => LlmEffort.XHigh,
        "Max"     => LlmEffort.Max,
        _         => null
    };

    /// <summary>
    /// Parses a wire-vocabulary effort string into an <see cref="LlmEffort"/>.
    /// Comparison is case-insensitive to accommodate tool-schema enum literals.
    /// Returns <c>null</c> if the string does not match any known wire-vocabulary level.
    /// </summary>
    public static LlmEffort? ParseWireEffort(string? raw)
    {
        // A null input returns null directly, before any string comparison runs.
        if (raw is null) return null;

        // Unlike ParseEffort, this match ignores case, so "HIGH" and "High" both map to High.
        // Names outside the five wire terms, including surrounding whitespace, give null.
        return raw switch
        {
            _ when string.Equals(raw, "low", StringComparison.OrdinalIgnoreCase) => LlmEffort.Low,
            _ when string.Equals(raw, "medium", StringComparison.OrdinalIgnoreCase) => LlmEffort.Medium,
            _ when string.Equals(raw, "high", StringComparison.OrdinalIgnoreCase) => LlmEffort.High,
            _ when string.Equals(raw, "xhigh", StringComparison.OrdinalIgnoreCase) => LlmEffort.XHigh,
            _ when string.Equals(raw, "max", StringComparison.OrdinalIgnoreCase) => LlmEffort.Max,
            _ => null
        };
    }
}
