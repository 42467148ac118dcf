namespace Garneno.Core.Analysis;

/// <summary>
/// One model-emitted bullet narrating a card the model graded as worth
/// surfacing. Advisory only: evidence verification checks tags,
/// citations, and support, never whether this text is a complete or
/// balanced review ("not a verdict").
/// </summary>
public sealed record SummaryHighlight(
    IReadOnlyList<string> FindingIds,
    string Scope,
    string What,
    string WhyInteresting,
    string Category);
