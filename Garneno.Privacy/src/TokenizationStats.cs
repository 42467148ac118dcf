using System.Collections.ObjectModel;

namespace Garneno.Privacy;

/// <summary>Statistics and metadata from a tokenization operation.</summary>
public sealed record TokenizationStats(
    int TotalValuesDetected,
    IReadOnlyDictionary<TokenType, int> ByType,
    TimeSpan Elapsed)
{
    /// <summary>Per-type count of shared fake values.</summary>
    public IReadOnlyDictionary<TokenType, int> SharedFakesByType { get; init; }
        = ReadOnlyDictionary<TokenType, int>.Empty;
}
