using Garneno.Core.Analysis;
using Garneno.Llm;

namespace Garneno.Agent.Analysis;

/// <summary>
/// The settled result of resolving a synthesis: its disposition, the cache key it is stored under, the recorded
/// duration and correlation-linked call, the resulting playbook and, where a synthesis ran, its recorded attempt.
/// </summary>
/// <param name="Disposition">How the synthesis settled.</param>
/// <param name="CacheKey">The cache key the outcome is stored under.</param>
/// <param name="Duration">Wall-clock time of the synthesis; zero when there was none to time.</param>
/// <param name="SynthesisCallId">The correlation id reported for the synthesis call, or <see langword="null"/>.</param>
/// <param name="Playbook">The outcome, or <see langword="null"/> when none was produced.</param>
/// <param name="Attempt">
/// The synthesis's recorded result — verdict, usage, duration, prompt size and call link — or
/// <see langword="null"/> when none ran to record.
/// </param>
/// <param name="ArtifactPath">
/// The artifact the synthesised outcome is recorded alongside, or <see langword="null"/> when none was produced.
/// </param>
/// <param name="Refresh">Whether re-running the same synthesis could settle the cluster any differently.</param>
public sealed record SynthesisResolution(
    SynthesisDisposition Disposition,
    string CacheKey,
    TimeSpan Duration,
    Guid? SynthesisCallId,
    AnalysisPlaybook? Playbook,
    SynthesisAttempt? Attempt = null,
    string? ArtifactPath = null,
    SynthesisRefreshEligibility Refresh = SynthesisRefreshEligibility.None);
