namespace Garneno.Privacy;

// ── TypeAction ──────────────────────────────────────────────────────────────────

/// <summary>
/// What a detected type's matches do on the way out: pseudonymized (<see cref="Tokenize"/>),
/// destroyed outright (<see cref="Redact"/>), or passed through (<see cref="Off"/>).
/// </summary>
public enum TypeAction
{
	/// <summary>
	/// Off leaves matches of the type in the outgoing text unchanged.
	/// </summary>
	Off,
	Tokenize,
	Redact,
}
