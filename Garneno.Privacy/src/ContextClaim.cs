/*
 * Record pairing an original value with its fake and token type, plus an optional list of pieces.
 */
#pragma warning disable MA0048 // File name must match type name — single-file convention

using System.Collections.Generic;

namespace Garneno.Privacy;

internal sealed record ContextClaim(string Original, string Fake, TokenType Type)
{
/// <summary>
/// Defaults to the shared empty array when no pieces are supplied at construction.
/// </summary>
public IReadOnlyList<ContextClaimPiece> Pieces { get; init; } = System.Array.Empty<ContextClaimPiece>();
}
