namespace Garneno.Privacy;

using System;
using System.Collections.Generic;
using System.Threading;

/// <summary>
/// Collects the fake values the provider echoes back and hands them to the
/// claimed-value set for the given generation. Each fake is learned at most
/// once per instance.
/// </summary>
internal sealed class ContextClaimEchoes
{
    private readonly Lock _lock = new();
    private readonly ContextClaimedValues _set;
    private readonly TokenMap _map;
    private readonly int _generation;
    private HashSet<string>? _seen;

    public ContextClaimEchoes(ContextClaimedValues set, TokenMap map, int generation)
    {
        _set = set;
        _map = map;
        _generation = generation;
    }

    public int Learned { get; private set; }

    public void Restored(string fake)
    {
        // The hook fires per OCCURRENCE; detection is per STRING. De-dupe
        // to the first sighting so Learned counts values, not repeats.
        lock (_lock)
        {
            // A fake is marked seen before the map lookup, so one the map cannot resolve is
            // dropped for the rest of this instance, not retried.
            if (!(_seen ??= new HashSet<string>(StringComparer.Ordinal)).Add(fake))
            {
                return;
            }
        }

        if (_map.GetOriginal(fake) is not { } original
            || _map.TypeOf(original) is not { } type)
        {
            // Fakes the map does not know are ignored.
            return;
        }

        // Passes the map's current fake for the original, which need not be the echoed string.
        if (_map.GetFake(original) is not { } real)
        {
            return;
        }

        if (_set.LearnEcho(original, real, type, _generation))
        {
            // Map lookups and LearnEcho run outside the lock; only the counter is guarded, and it
            // counts only values LearnEcho accepts.
            lock (_lock)
            {
                Learned++;
            }
        }
    }

    /// <summary>
    /// Scans the text for known fakes and reports each one through
    /// <see cref="Restored"/>. Does nothing for empty text or an empty map.
    /// </summary>
    public void Observe(string? text)
    {
        if (!string.IsNullOrEmpty(text) && _map.Count > 0)
        {
            _map.GetDetokenizerSnapshot().Observe(text, Restored);
        }
    }
}
