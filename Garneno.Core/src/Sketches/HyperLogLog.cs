using System.Numerics;
using System.Runtime.InteropServices;

namespace Garneno.Core.Sketches;

/// <summary>
/// HyperLogLog sketch for approximate cardinality estimation.
/// Memory is O(2^precision) constant regardless of how many unique items are added.
/// Standard error is approximately 1.04/sqrt(2^precision).
/// </summary>
public sealed class HyperLogLog
{
    public const int DefaultPrecision = 14;  // ~0.8% standard error, 16KB memory

    private readonly int _registerCount;
    private readonly byte[] _registers;

    public HyperLogLog() : this(DefaultPrecision) { }

    public HyperLogLog(int precision)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(precision, 4);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(precision, 18);

        Precision = precision;
        _registerCount = 1 << precision;
        _registers = new byte[_registerCount];
    }

    public int Precision { get; }

    /// <summary>Add a value to the sketch. The value is hashed and the register updated.</summary>
    public void Add(string value)
    {
        ArgumentNullException.ThrowIfNull(value);

        // Hash the value to get a 64-bit hash
        var hash = System.IO.Hashing.XxHash64.HashToUInt64(MemoryMarshal.AsBytes(value.AsSpan()));

        // Use first `precision` bits as register index
        var registerIndex = (int)(hash >> 64 - Precision);

        // Count leading zeros in the remaining bits (plus 1) as the rank
        var remainingBits = hash << Precision;
        // An all-zero remainder counts as 64 leading zeros, giving rank 65, which still fits in a
        // byte.
        var rank = (byte)(LeadingZeros(remainingBits) + 1);

        // HyperLogLog keeps the maximum rank seen in each register.
        if (rank > _registers[registerIndex])
        {
            _registers[registerIndex] = rank;
        }
    }

    /// <summary>Return the estimated cardinality (number of unique values added).</summary>
    public long EstimateCardinality()
    {
        // Calculate normalization constant
        var alpha = 0.7213 / (1 + 1.079 / _registerCount);

        double sum = 0;
        var zeros = 0;

        foreach (var reg in _registers)
        {
            // Adds 2^-rank; an empty register adds 1, so an empty sketch gives a sum of
            // registerCount.
            sum += 1.0 / (1L << reg);
            if (reg == 0) zeros++;
        }

        var estimate = alpha * _registerCount * _registerCount / sum;

        // Small cardinality correction
        if (estimate <= 2.5 * _registerCount && zeros > 0)
        {
            // Linear counting is used for small sets: with 16384 registers and 8192 still zero,
            // the estimate is 16384 × ln 2, about 11357.
            estimate = _registerCount * Math.Log((double)_registerCount / zeros);
        }

        return (long)Math.Round(estimate);
    }

    private static byte LeadingZeros(ulong value)
    {
        if (value == 0) return 64;
        return (byte)BitOperations.LeadingZeroCount(value);
    }
}
