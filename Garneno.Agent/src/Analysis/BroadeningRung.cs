namespace Garneno.Agent.Analysis;

/// <summary>
/// Represents a single step in a finding-broadening ladder.
/// </summary>
public sealed record BroadeningRung(BroadeningStrategy Strategy, int Level);
