namespace Garneno.Privacy;

/// <summary>Result of tokenizing text content - the fake prose, the map, and stats.</summary>
public sealed record TokenizedContent(
    string Content,
    TokenMap Map,
    TokenizationStats Stats)
{
    // Which output range belongs to which underlying match.
    internal IReadOnlyList<TokenizedSpan> Spans { get; init; } = [];
}

/// <summary>
/// One underlying match: where it was in the original input, its type, and where
/// its replacement ended up in the tokenized output.
/// </summary>
internal readonly record struct TokenizedSpan(
    int Start,
    int Length,
    TokenType Type,
    int OutputStart,
    int OutputLength,
    bool Verbatim);
