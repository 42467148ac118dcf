namespace Garneno.Storage.Tiers;

/// <summary>Thrown by <see cref="FlashSessionStore.CreateAsync"/> when the lines' estimated RAM cost passes the ceiling.</summary>
public sealed class FlashCapacityExceededException(long estimatedBytes, long ceilingBytes, int linesLoaded)
    : Exception($"Flash tier would need more than {ceilingBytes} bytes ({estimatedBytes} estimated after {linesLoaded} lines).")
{
    public long EstimatedBytes { get; } = estimatedBytes;

    public long CeilingBytes { get; } = ceilingBytes;

    public int LinesLoaded { get; } = linesLoaded;
}
