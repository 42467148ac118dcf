namespace Garneno.Core.Analysis;

/// <summary>
/// Per-synthesis-pass cap on emitted improvement directives — the
/// capacity-scoped successor to the specs/applied-learnings-from-
/// deleted-specs.md ADMISSION_CAP=5 cap (which was structurally
/// unreachable for resumed sessions: its per-invocation store scope
/// reset to empty on every resume, so prior proposals never counted).
/// Capacity = 5 − Count(proposals loaded FILTERED BY THIS PASS'S
/// negative context): the ledger holds proposals across every
/// synthesis config the session has seen (recomputePairwiseSummary
/// spawns a fresh child session per synthesis-config combination), and
/// pass B previously inherited A1's entire proposal load and returned
/// capacity 0 — a vacuous pass-B review against the combination that
/// actually runs. Capacity
/// is a DERIVED property of a query result, not a field of anything
/// (data-shape-litmus): caps live with the process that owns them
/// (derived-caps-live-with-owner). One instance per pass invocation,
/// driver-side, one thread — the Interlocked decrement is atomic
/// hygiene, not a concurrency requirement.
/// </summary>
public sealed class SynthesisImprovementBudget
{
    private int _remaining;

    public SynthesisImprovementBudget(int capacity)
    {
        // Zero is allowed and makes every TryTake return false.
        ArgumentOutOfRangeException.ThrowIfNegative(capacity);
        _remaining = capacity;
    }

    /// <summary>Directives still admissible this pass (≥ 0).</summary>
    public int Remaining => Math.Max(0, Volatile.Read(in _remaining));

    /// <summary>
    /// Atomically admits one directive against the remaining capacity;
    /// false once the cap is consumed (callers skip, never stop — the
    /// cap counts directives, not content). Only the first completed
    /// response calls this: the turn-1 teacher verify re-request
    /// (TryExtractAndStage→Verify) may carry the same directive JSON,
    /// and counting it would burn the whole cap on one artifact.
    /// </summary>
    public bool TryTake()
    {
        // Decrementing before the check means a failed take still lowers the counter, e.g.
        // capacity 1 gives true then false, false.
        return Interlocked.Decrement(ref _remaining) >= 0;
    }
}
