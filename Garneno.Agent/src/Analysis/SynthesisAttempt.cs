using Garneno.Core.Analysis;
using Garneno.Llm;

namespace Garneno.Agent.Analysis;

/// <summary>
/// A synthesis that actually ran — its verdict, token usage, duration, prompt size and correlation link.
/// </summary>
/// <param name="Playbook">The resolved playbook.</param>
/// <param name="Verdict">How the synthesis settled.</param>
/// <param name="Usage">Tokens the synthesis consumed.</param>
/// <param name="Duration">Wall-clock time of the synthesis.</param>
/// <param name="PromptChars">Size of the synthesis prompt in characters.</param>
/// <param name="SynthesisCallId">The correlation id reported for the synthesis call, or <see langword="null"/>.</param>
public sealed record SynthesisAttempt(
    AnalysisPlaybook Playbook,
    SynthesisDisposition Verdict,
    TokenUsage Usage,
    TimeSpan Duration,
    int PromptChars,
    Guid? SynthesisCallId);
