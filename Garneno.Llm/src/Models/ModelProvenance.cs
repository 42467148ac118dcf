namespace Garneno.Llm.Models;

/// <summary>
/// Where a registry entry came from.
/// </summary>
public enum ModelProvenance
{
    SynthesizedConservative,
    CuratedPlaceholder,
    Enumerated,
    Curated,
    OutOfBand,
    UserOverride,

    /// <summary>Short name of <see cref="CuratedPlaceholder"/>.</summary>
    Placeholder = CuratedPlaceholder,
}

/// <summary>Coarse thinking capability tristate.</summary>
public enum ThinkingMode
{
    /// <summary>
    /// Off is the zero value, so an unset mode reads as Off.
    /// </summary>
    Off,
    Optional,
    Always,
}
