using System.Globalization;

namespace Garneno.App.ViewModels;

/// <summary>
/// A partial-success warning on an analysis row, carrying the short Display string shown in the
/// Warnings cell plus optional full detail. Rows with no full detail behave like a plain string.
/// </summary>
public sealed record AnalysisWarning(
    string Display,
    string? FullDetail = null,
    int FullDetailCount = 0,
    // Optional per-row scoping: the collection that originated this warning (plugin
    // warnings, archive decompress failures, per-file decode-failure rollups),
    // with each row's trigger file elaborated. When set, the section's count and the
    // expand overlay are scoped to these rows; otherwise they come from the blanket
    // parent-file derivation.
    IReadOnlyList<WarningDetailFileRow>? DetailRows = null,
    // How many of this row's files are archives that were never expanded
    // (--no-unpack, decompression disabled) — analysis that could have found hits
    // inside them is incomplete.
    int UnexpandedArchiveCount = 0,
    // Among those, how many files were expanded but not fully decompressed
    // (a broken/damaged archive) — a subset of the above.
    int UndecompressedFileCount = 0,
    // Files Garneno could not reach at all (e.g. a location it was denied access
    // to) — their content was never seen.
    int UnextractedFileCount = 0)
{
    /// <summary>True when extraction of this row's files was incomplete.</summary>
    public bool IsAnalysisIncomplete => UnexpandedArchiveCount > 0
                                        || UndecompressedFileCount > 0;

    // -- String passthrough: keeps callers that treat a warning as its display string working --

    public bool Contains(string value) => Display.Contains(value, StringComparison.Ordinal);

    /// <summary>
    /// Only Display is searched; FullDetail and DetailRows are never matched.
    /// </summary>
    public bool Contains(string value, StringComparison comparison) => Display.Contains(value, comparison);

    /// <summary>
    /// The overloads without a comparison use ordinal matching, not the current culture, so results
    /// don't change with locale.
    /// </summary>
    public bool StartsWith(string value) => Display.StartsWith(value, StringComparison.Ordinal);

    public bool StartsWith(string value, StringComparison comparison) => Display.StartsWith(value, comparison);

    public bool EndsWith(string value) => Display.EndsWith(value, StringComparison.Ordinal);

    public bool EndsWith(string value, StringComparison comparison) => Display.EndsWith(value, comparison);

    /// <summary>
    /// Passing null still creates a warning, with a null Display; every passthrough on it would
    /// then throw from the string call.
    /// </summary>
    public static implicit operator AnalysisWarning(string display) => new(display);

    public static implicit operator string(AnalysisWarning warning)
    {
        // Throws on a null warning rather than producing a null string, so a missing warning fails
        // at the conversion site.
        ArgumentNullException.ThrowIfNull(warning);
        return warning.Display;
    }

    /// <summary>
    /// Returning Display instead of the generated record text lets bindings and string
    /// interpolation show only the short text.
    /// </summary>
    public override string ToString() => Display;

    /// <summary>True when a FileName + Reason breakdown is available behind this warning.</summary>
    public bool HasFullDetail => FullDetail is not null;

    /// <summary>
    /// Label for the one-click control that repopulates the Warnings cell with the full
    /// per-file breakdown — "Show all N…".
    /// </summary>
    public string ShowAllLabel => string.Create(CultureInfo.InvariantCulture, $"Show all {FullDetailCount}…");
}
