/*
 * Immutable record pairing index entries with drop records, plus counters that can be set through
 * object initializers.
 */
namespace Garneno.Workflows.GlobalProtect;

/// <summary>Outcome of extracting a sosreport-style tarball.</summary>
public sealed record TsfExtractionResult(
    IReadOnlyList<TsfIndexEntry> Index,
    IReadOnlyList<TsfExtractionDrop> Drops)
{
    /// <summary>
    /// Each of these counters stays zero unless an initializer or a with-expression sets it.
    /// </summary>
    public int SuppressedDropCount { get; init; }
    public int FilesWritten { get; init; }
    public long BytesWritten { get; init; }
}
