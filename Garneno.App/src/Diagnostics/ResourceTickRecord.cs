using System;

namespace Garneno.App.Diagnostics;

/// <summary>
/// One sparkline tick worth of numbers, stored in the diagnostics ring buffer.
///
/// <para><b>Why every field is non-nullable on purpose:</b> fields the runtime
/// can't always answer are stored as 0 rather than as a nullable value; 0 means
/// "runtime doesn't expose this value".</para>
///
/// <para><see cref="AvailablePhysicalBytes"/> defaults to 0, meaning "this
/// runtime has no way to report free physical RAM".</para>
/// </summary>
internal sealed record ResourceTickRecord(
    DateTimeOffset TimestampUtc,
    long WorkingSetBytes,
    long PrivateBytes,
    long GcHeapBytes,
    long AllocatedBytes,
    int Gen0,
    int Gen1,
    int Gen2,
    int Threads,
    long ThreadPoolPending,
    int Handles,
    int GdiObjects,
    int UserObjects,
    double CpuPct,
    long BudgetBytes,
    double BudgetUtilPct,
    long DiagnosticsBufferBytes,
    long AvailablePhysicalBytes = 0)
{
    /// <summary>
    /// Approximate byte size of one ring entry, used to compute
    /// `DiagnosticsBufferBytes` without walking the ring each tick.
    /// </summary>
    public const int ApproximateBytesPerRecord = 184;
}
