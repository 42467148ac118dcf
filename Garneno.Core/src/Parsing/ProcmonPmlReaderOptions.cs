namespace Garneno.Core.Parsing;

/// <summary>
///     Options that shape how .pml entries are read.
/// </summary>
internal sealed record ProcmonPmlReaderOptions(bool AdvancedNames, bool CsvCompatible,
                                               int DetailOffsetMinutes) {
    /// <summary>
    ///     The defaults: both flags off and no detail offset.
    /// </summary>
    public static ProcmonPmlReaderOptions Product { get; } = new(false, false, 0);
}
