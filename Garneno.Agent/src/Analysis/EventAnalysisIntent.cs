namespace Garneno.Agent.Analysis;

/// <summary>
/// Discriminated union representing what the user wants from event analysis.
/// </summary>
public abstract record EventAnalysisIntent
{
    /// <summary>
    /// Private constructor keeps derivation to the nested records, so DescribedIssue and
    /// FindAnything are the only possible cases and switches over them stay exhaustive.
    /// </summary>
    private EventAnalysisIntent()
    {
    }

    /// <summary>
    /// Default mode: vet the specific issue described by the user.
    /// </summary>
    public sealed record DescribedIssue(string Description) : EventAnalysisIntent;

    /// <summary>
    /// Find-anything mode: proactively search for any incidents worth noting,
    /// independent of the user's description.
    /// </summary>
    public sealed record FindAnything : EventAnalysisIntent;
}
