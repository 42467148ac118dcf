namespace Garneno.Core.Analysis;

/// <summary>Why a playbook synthesis produced no playbook, which decides how long that answer is cached.</summary>
public enum SynthesizedNegativeClass
{
    Insufficient,
    Unparseable,
    GuardRejected,
    CallFailed,
    LlmSetupSpecific,
    LlmCallNotExecuted,
    TerminalNoCallSpecific,
}
