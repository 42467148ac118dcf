namespace Garneno.Privacy;

using System.Numerics;

/// <summary>A typed value found in the text, given by its start offset and length, together with the replacement text to put in its place.</summary>
public sealed record TypedValueClaim(int Start, int Length, string Replacement);
