using System.Globalization;

namespace Garneno.Core.Diagnostics;

/// <summary>
/// Captures the current process and the UTC instant it was started.
/// </summary>
public sealed class InstanceIdentity : IInstanceIdentity
{
    /// <summary>
    /// Constructs an identity from a <see cref="TimeProvider"/> and a process id.
    /// Injectable so tests can drive the output deterministically.
    /// </summary>
    public InstanceIdentity(TimeProvider timeProvider, int processId)
    {
        ArgumentNullException.ThrowIfNull(timeProvider);
        ProcessId = processId;
        // Captured once at construction, so the stamp reflects when the instance was built, not
        // each read.
        StartedUtc = timeProvider.GetUtcNow();
        // Invariant culture keeps the digits fixed; e.g. 2024-03-05 14:07:09 UTC, process 4121
        // gives "20240305-140709-p4121", which sorts by time.
        Stamp = string.Create(
            CultureInfo.InvariantCulture,
            $"{StartedUtc.UtcDateTime:yyyyMMdd-HHmmss}-p{processId}");
    }

    /// <inheritdoc />
    public int ProcessId { get; }

    /// <inheritdoc />
    public DateTimeOffset StartedUtc { get; }

    /// <inheritdoc />
    public string Stamp { get; }
}
