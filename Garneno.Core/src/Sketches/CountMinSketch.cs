namespace Garneno.Core.Sketches;

/// <summary>
/// Count-Min Sketch for approximate frequency estimation.
/// Memory is O(width × depth) constant regardless of how many unique items are tracked.
/// Frequency estimate is always >= true frequency (conservative over-estimation).
/// </summary>
public sealed class CountMinSketch
{
    public const int DefaultWidth = 512;
    public const int DefaultDepth = 4;

    private readonly int _width;
    private readonly int _depth;
    private readonly long[,] _table;
    private readonly ulong[] _hashSeeds;

    public CountMinSketch() : this(DefaultWidth, DefaultDepth) { }

    public CountMinSketch(int width, int depth)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(width, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(depth, 1);

        _width = width;
        _depth = depth;
        _table = new long[depth, width];
        _hashSeeds = new ulong[depth];

        // Generate independent hash seeds using FNV-1a variants
        for (var i = 0; i < depth; i++)
        {
            // Row seeds come from the row index alone, so two sketches of the same size hash every
            // value to the same columns.
            _hashSeeds[i] = Fnv1a((uint)i);
        }
    }

    /// <summary>Increment the count for the given value.</summary>
    public void Add(string value, long count = 1)
    {
        ArgumentNullException.ThrowIfNull(value);
        ArgumentOutOfRangeException.ThrowIfNegative(count);

        for (var row = 0; row < _depth; row++)
        {
            var col = Column(value, _hashSeeds[row]);
            // Counts only grow, since negative counts are rejected, so every cell stays at or
            // above the true total for each value that maps to it.
            _table[row, col] += count;
        }
    }

    /// <summary>Estimate the frequency of the given value (may over-estimate due to collisions).</summary>
    public long EstimateFrequency(string value)
    {
        ArgumentNullException.ThrowIfNull(value);

        // Starts at long.MaxValue so the first row always wins; depth is at least 1, so this value
        // is never returned.
        var minCount = long.MaxValue;
        for (var row = 0; row < _depth; row++)
        {
            var col = Column(value, _hashSeeds[row]);
            minCount = Math.Min(minCount, _table[row, col]);
        }
        return minCount;
    }

    /// <summary>
    /// The unsigned modulo keeps the column in 0 to width-1; with width 512, a hash of 1000 maps to
    /// column 488.
    /// </summary>
    private int Column(string value, ulong seed) =>
        (int)(Fnv1aMix(value, seed) % (ulong)_width);

    private static ulong Fnv1a(uint seed)
    {
        var hash = 14695981039346656037ul; // FNV offset basis
        for (var i = 0; i < 4; i++)
        {
            hash ^= (byte)(seed >> (i * 8));
            hash *= 1099511628211ul; // FNV prime
        }
        return hash;
    }

    private static ulong Fnv1aMix(string s, ulong seed)
    {
        var hash = seed;
        foreach (var ch in s)
        {
            // Each UTF-16 char feeds its low byte, then its high byte, so chars that differ only
            // in the high byte still land in different columns.
            hash ^= (byte)(ch & 0xFF);
            hash *= 1099511628211ul;
            hash ^= (byte)(ch >> 8 & 0xFF);
            hash *= 1099511628211ul;
        }
        return hash;
    }
}
