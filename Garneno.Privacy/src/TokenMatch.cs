namespace Garneno.Privacy;

/// <summary>A detected span to tokenize.</summary>
/// <param name="PreserveVerbatim">When true, <see cref="PiiTokenizer"/> must not replace the value with a stable pseudonym (e.g. reserved file extensions).</param>
public sealed record TokenMatch(
    TokenType Type,
    string Value,
    int StartIndex,
    int Length,
    float Confidence,
    bool PreserveVerbatim = false);
