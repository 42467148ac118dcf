namespace Garneno.Privacy;

/// <param name="Confidence">
/// The recognizer's probability that the entity was real. Zero means that no
/// confidence was reported.
/// </param>
public sealed record TokenAuditEntry(
    string OriginalValue,
    string FakeValue,
    TokenType Type,
    string CustomPatternName,
    DateTimeOffset DetectedAt,
    float Confidence);
