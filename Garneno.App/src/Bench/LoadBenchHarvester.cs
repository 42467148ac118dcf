using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Garneno.Core.Diagnostics;

namespace Garneno.App.Bench;

internal static class LoadBenchHarvester
{
    /// <summary>
    /// Polls until a root Load phase (null parent, Name=="load") appears and returns the decoded
    /// list, or <see langword="null"/> on timeout.
    /// </summary>
    public static async Task<IReadOnlyList<PhaseRecord>?> HarvestAsync(
        BenchAuditLog auditLog, TimeSpan timeout, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(auditLog);

        TimeProvider clock = TimeProvider.System;
        long start = clock.GetTimestamp();

        while (true)
        {
            // Each pass decodes the whole log again, so the returned list holds every phase
            // written so far, not only the new ones.
            IReadOnlyList<PhaseRecord> decoded = DecodeAll(auditLog);
            // Only a parentless phase named exactly "load" ends the wait; nested phases with that
            // name do not count.
            if (decoded.Any(r => r.ParentPhaseId is null && string.Equals(r.Name, "load", StringComparison.Ordinal)))
            {
                return decoded;
            }

            // The timeout is checked after a decode, so at least one pass always runs, even with a
            // zero timeout.
            if (clock.GetElapsedTime(start) >= timeout) return null;
            // A fixed 50 ms pause keeps the poll from spinning; cancelling the token ends the wait
            // with an exception rather than null.
            await Task.Delay(TimeSpan.FromMilliseconds(50), ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Decodes every audit entry that carries a phase record via the product's own codec.
    /// </summary>
    public static IReadOnlyList<PhaseRecord> DecodeAll(BenchAuditLog auditLog)
    {
        ArgumentNullException.ThrowIfNull(auditLog);

        var records = new List<PhaseRecord>();
        foreach (var entry in auditLog.Entries)
        {
            // Entries that do not carry a phase record decode to null and are skipped.
            PhaseRecord? record = AuditPayloadCodec.TryDecodePhase(entry);
            if (record is not null) records.Add(record);
        }

        return records;
    }
}
