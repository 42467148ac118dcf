namespace Garneno.Core.Time;

/// <summary>Timestamp arithmetic that clamps at <see cref="DateTimeOffset.MinValue"/>/<see cref="DateTimeOffset.MaxValue"/> instead of throwing.</summary>
public static class SaturatingTime
{
    public static DateTimeOffset Add(DateTimeOffset value, TimeSpan delta)
    {
        try
        {
            return value + delta;
        }
        catch (ArgumentOutOfRangeException)
        {
            return delta > TimeSpan.Zero ? DateTimeOffset.MaxValue : DateTimeOffset.MinValue;
        }
    }

    public static DateTimeOffset Subtract(DateTimeOffset value, TimeSpan delta)
    {
        try
        {
            return value - delta;
        }
        catch (ArgumentOutOfRangeException)
        {
            return delta > TimeSpan.Zero ? DateTimeOffset.MinValue : DateTimeOffset.MaxValue;
        }
    }
}
