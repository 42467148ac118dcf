/*
 * Detection outcome: label, description, confidence from 0 to 1, and an optional failure reason.
 */
namespace Garneno.Agent.Analysis;

public sealed record LogTypeResult(string LogType, string Description, double Confidence, string? SkipReason = null);
