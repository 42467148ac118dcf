/*
 * Turns a RAM size and the chosen mode's inputs into a MemoryBudget. Non-positive RAM
 * short-circuits to a fixed 2 GiB budget. Otherwise, each mode branch yields a raw byte figure and
 * a basis string. A shared step then caps that figure at RAM minus a reserve floor and clamps it
 * between 1 GiB (or RAM, if smaller) and RAM.
 */
using System.Globalization;

namespace Garneno.Storage.Memory;

/// <summary>Pure budget math—no settings store, no IO—so it is unit-testable on any machine with any RAM.</summary>
public static class MemoryBudgetResolver
{
    /// <summary>Finite fallback when RAM detection fails—conservative, never zero.</summary>
    private const long DetectionFailureBudgetBytes = 2L * 1024 * 1024 * 1024;

    private const double BytesPerGib = 1024.0 * 1024 * 1024;

    public static MemoryBudget Resolve(
        long physicalRamBytes,
        MemoryBudgetMode mode,
        int percent,
        double absoluteGib,
        double reserveFloorGib)
    {
        // Zero or negative RAM counts as failed detection in every mode, though the requested mode
        // is still recorded.
        if (physicalRamBytes <= 0)
        {
            return new MemoryBudget(
                DetectionFailureBudgetBytes,
                0,
                mode,
                RamDetected: false,
                "RAM detection unavailable — using a conservative 2 GB budget.");
        }

        var reserveFloorBytes = (long)(Math.Max(0, reserveFloorGib) * BytesPerGib);

        long probe;
        long self;
        string basis;
        if (mode == MemoryBudgetMode.Absolute)
        {
            // A non-positive absolute figure falls back to the Auto 70% value, which the basis
            // text then shows.
            var value = absoluteGib > 0 ? absoluteGib : DefaultAutoGib(physicalRamBytes);
            probe = (long)(value * BytesPerGib);
            basis = string.Create(CultureInfo.InvariantCulture, $"{value:0.#} GB budget");
        }
        else if (mode == MemoryBudgetMode.Percent)
        {
            // For example, 120 becomes 95 and 0 becomes 5; the basis reports the clamped value.
            var clamped = Math.Clamp(percent, 5, 95);
            probe = (long)(physicalRamBytes * (clamped / 100.0));
            basis = string.Create(CultureInfo.InvariantCulture, $"{clamped}% of {FormatGib(physicalRamBytes)}");
        }
        else
        {
            // Auto replaces the caller's floor with 4 GiB: on 8 GiB RAM, 70% is 5.6 GiB, but the
            // floor caps it at 4 GiB.
            reserveFloorBytes = (long)(4.0 * BytesPerGib);
            probe = (long)(physicalRamBytes * 0.7);
            basis = string.Create(CultureInfo.InvariantCulture, $"{70}% of {FormatGib(physicalRamBytes)}, leaving {4.0:0.#} GB free");
        }

        // Reserve-floor adjustment runs once, after the branch, over `probe`.
        var adjusted = Math.Min(probe, physicalRamBytes - reserveFloorBytes);
        const double ceilingGib = 1.0;
        var ceilingBytes = (long)(ceilingGib * BytesPerGib);
        var upper = physicalRamBytes;
        // Taking the smaller value keeps lower at or below upper, as Math.Clamp requires.
        var lower = Math.Min(ceilingBytes, upper);
        self = Math.Clamp(adjusted, lower, upper);

        return new MemoryBudget(self, physicalRamBytes, mode, RamDetected: true, basis);
    }

    /// <summary>Auto: 70% of physical RAM, in GiB.</summary>
    private static double DefaultAutoGib(long physicalRamBytes) => physicalRamBytes * 0.7 / BytesPerGib;

    private static string FormatGib(long bytes) => string.Create(CultureInfo.InvariantCulture, $"{bytes / BytesPerGib:0.#} GB");
}
