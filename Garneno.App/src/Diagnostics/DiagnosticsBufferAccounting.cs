namespace Garneno.App.Diagnostics;

/// <summary>
/// The <see cref="IDiagnosticsBufferAccounting"/> (ADR-0172)
/// implementation that closes the analytics-ingest buffer-accounting
/// deferral: the registry the observability surface consults to honour the
/// global FR-08 memory budget. Providers register their own live byte totals
/// (the audit mirror's, the log ring's, and each tracked live collection);
/// <see cref="TotalBytes"/> is their sum behind the published budget. Safe from
/// any thread — the registry is its own lock; the sum is computed over a
/// snapshot so a concurrent register/dispose cannot corrupt the iteration.
/// </summary>
public sealed class DiagnosticsBufferAccounting : IDiagnosticsBufferAccounting
{
    /// <summary>
    /// Providers are copied out under this lock and invoked after it is released, so a slow or
    /// reentrant provider never holds up Register.
    /// </summary>
    private readonly Lock _lock = new();
    private readonly Dictionary<string, Func<long>> _providers =
        new(StringComparer.Ordinal);

    // Hardening (ADR-0172 §D1 — closes the missing FaultedReads surfacing): a provider
    // whose byte reader throws must not blank the whole RAM gauge AND must be countable, so
    // ReadSafely(..) below catches, increments this, and contributes 0. A throw is the only
    // thing that should ever land here in the field (a provider's own field read is the
    // realistic fault); this is the "watchdog" the ADR names. Read via FaultedReads (below).
    private long _faultedReads;

    /// <summary>
    /// The number of times a registered provider's byte reader THREW (ADR-0172 §D1) and its
    /// contribution was silently treated as 0. Non-zero means the displayed RAM gauge is
    /// undercounting a provider the fault masked — the field-visible watchdog counter. Read
    /// via Interlocked so the read on the UI thread is consistent with a
    /// background provider's throw. Zero in any healthy build; a monotonically growing
    /// counter during a long session is the fault-isolation path firing.
    /// </summary>
    public long FaultedReads => System.Threading.Interlocked.Read(ref _faultedReads);

    /// <summary>
    /// Sum every registered provider. A provider whose reader THROWS (defensive — a
    /// tracked field read has no reason to fault, but fault isolation is law) is
    /// skipped — it must not blank the whole RAM gauge — and COUNTED via
    /// <see cref="FaultedReads"/> so the masked fault is evidence (ADR-0172 §D1 hardening).
    /// </summary>
    public long TotalBytes
    {
        get
        {
            Func<long>[] providers;
            using (_lock.EnterScope())
            {
                // Iterating a copy means a Register racing with this read cannot throw a
                // collection-modified error mid-sum.
                providers = [.. _providers.Values];
            }

            long total = 0;
            foreach (var provider in providers)
            {
                // A faulting provider contributes 0 here and bumps FaultedReads, so the total
                // undercounts instead of throwing.
                total += ReadSafely(provider);
            }

            return total;
        }
    }

    public void Register(string name, Func<long> bytesProvider)
    {
        // Null, empty and whitespace-only names are rejected. Names compare ordinally, so "Audit"
        // and "audit" are separate entries.
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        ArgumentNullException.ThrowIfNull(bytesProvider);

        using (_lock.EnterScope())
        {
            // The indexer replaces an existing entry with the same name: the last registration
            // wins, with no duplicate and no error.
            _providers[name] = bytesProvider;
        }
    }

    public IReadOnlyDictionary<string, long> Snapshot()
    {
        (string Name, Func<long> Provider)[] providers;
        using (_lock.EnterScope())
        {
            providers = [.. _providers.Select(kv => (kv.Key, kv.Value))];
        }

        var snapshot = new Dictionary<string, long>(providers.Length,
            StringComparer.Ordinal);
        foreach (var (name, provider) in providers)
        {
            // Each Snapshot and each TotalBytes read invokes every provider again, so one faulting
            // provider adds to FaultedReads once per call.
            snapshot[name] = ReadSafely(provider);
        }

        return snapshot;
    }

    /// <summary>
    /// Fault-isolated reader (ADR-0172 §D1 hardening): a provider whose byte getter throws
    /// must not blank the WHOLE gauge — one faulting field would otherwise zero the provider
    /// sum — and the fault is COUNTED via <see cref="FaultedReads"/>, the field-visible
    /// watchdog. A field read has no realistic reason to throw; this is defence, and the
    /// counter is how that defence becomes evidence rather than a silent mask.
    /// </summary>
    private long ReadSafely(Func<long> provider)
    {
        // Stack-overflow and out-of-memory exceptions propagate. Every other exception is counted
        // and read as 0.
        try
        {
            return provider();
        }
        catch (Exception ex) when (ex is not StackOverflowException and not OutOfMemoryException)
        {
            // Interlocked, because faults can arrive from several threads reading concurrently.
            System.Threading.Interlocked.Increment(ref _faultedReads);
            return 0;
        }
    }
}
