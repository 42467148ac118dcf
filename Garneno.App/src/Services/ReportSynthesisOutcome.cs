namespace Garneno.App.Services;

using Garneno.Agent.Analysis;

/// <summary>
/// One export's synthesis attempt result. <see cref="Result"/> is non-null exactly when the synthesized
/// content should override the curated fallbacks; <see cref="FailureWarning"/> is non-null exactly when
/// the call was attempted-but-failed (its operator-visible copy). Both null when the operator cancelled
/// mid-synthesis.
/// </summary>
public sealed record ReportSynthesisOutcome(
    ReportSynthesisResult? Result,
    string? FailureWarning);
