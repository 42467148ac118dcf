namespace Garneno.Privacy;

/// <summary>One independently tokenized run inside a value, at character offsets into its original.</summary>
internal sealed record ContextClaimPiece(int Start, int Length, TokenType Type);
