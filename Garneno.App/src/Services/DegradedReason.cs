namespace Garneno.App.Services;

/// <summary>
/// Why the <see cref="KeyState.Degraded"/> row should fire.
///
/// <para>Maps 1:1 to an AI label:</para>
/// <list type="bullet">
/// <item><c>AuthRejected → "Auth failed"</c> (401)</item>
/// <item><c>CreditsExhausted → "Credits exhausted"</c> (402)</item>
/// <item><c>RateLimited → "Rate limited"</c> (429)</item>
/// <item><c>Unreachable → "Unreachable"</c> (transport / DNS)</item>
/// <item><c>ServerError → "Unreachable"</c> (5xx)</item>
/// </list>
/// </summary>
public enum DegradedReason
{
    /// <summary>
    /// ServerError is kept apart from Unreachable even though both show the same label, so callers
    /// can still tell a 5xx from a transport failure.
    /// </summary>
    AuthRejected,
    CreditsExhausted,
    RateLimited,
    Unreachable,
    ServerError,
}
