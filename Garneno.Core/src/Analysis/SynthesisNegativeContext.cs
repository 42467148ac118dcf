namespace Garneno.Core.Analysis;

/// <summary>
/// The failure-memory scope of one synthesis pass's qualify callback:
/// a pass filters its teacher-rejection reads to proposals
/// recorded against THIS prompt version and execution target, so prior
/// observations of a different prompt text or a different adapter
/// neither stamp newly emitted proposals nor weaken this pass's gate.
/// </summary>
/// <param name="PromptVersion">
/// <see cref="SynthesisPromptBuilder.PromptVersion"/> — ALWAYS the full
/// static: the target-neutral SYNTHESIS_STYLE_GUIDE_SECTIONS present in
/// every prompt build is exactly what that constant versions, and it
/// moves independently of the wordy body swap.
/// </param>
/// <param name="ResolvedModelId">
/// <see cref="SynthesisStyleOverrides.ResolvedModelId"/>, trimmed (null
/// when unset) — three consumers share this shape: the synthesis
/// pass, its pass B, and the
/// adaptive-teaching overlay (filters the teach-signal read to this
/// pass's adapter starters). LaneDiagnosticEvent.ResolvedModelId is the
/// slot name reserved for this same contract.
/// </param>
public sealed record SynthesisNegativeContext(int PromptVersion, string ResolvedModelId);
