namespace Garneno.App.Services;

/// <summary>
/// One-time gate for the neutral DuckDuckGo fallback's operator notice:
/// the first caller to claim it shows the notice, every later caller does
/// not.
///
/// Thread-safe.
/// </summary>
public sealed class SearchFallbackNoticeGate
{
    private int _claimed;

    /// <returns>
    /// True exactly once — the caller that wins shows the notice; every
    /// caller after (and the loser of a race) gets false.
    /// </returns>
    public bool TryClaim() => Interlocked.Exchange(ref _claimed, 1) == 0;
}
