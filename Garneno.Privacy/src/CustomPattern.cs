namespace Garneno.Privacy;

/// <summary>A user-defined recognizer: a regular expression bound to an action.</summary>
/// <param name="Name">Unique identifier within a rule set.</param>
/// <param name="Pattern">The regular expression run against the content.</param>
/// <param name="Action">What to do with a match.</param>
/// <param name="MinConfidence">Confidence assigned to each match, between 0 and 1.</param>
public sealed record CustomPattern(string Name, string Pattern,
    TypeAction Action = TypeAction.Tokenize, float MinConfidence = 1f);
