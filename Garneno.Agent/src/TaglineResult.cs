namespace Garneno.Agent;

/// <summary>Result of tagline generation: the tagline plus whether the LLM produced it or a fallback was used.</summary>
public sealed record TaglineResult(string Tagline, bool FromLlm, string Reason);
