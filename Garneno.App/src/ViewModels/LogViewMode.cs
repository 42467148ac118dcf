namespace Garneno.App.ViewModels;

/// <summary>
/// The four mutually-exclusive Search-bar mode pills — the source of truth
/// for which surface is visible. Exactly one is ON at a time; selecting a
/// new pill switches modes. Raw is the unfiltered text surface;
/// Filtered/Tabular/Interleaved are the DuckDB-backed row-addressed surface.
/// </summary>
public enum LogViewMode
{
    /// <summary>
    /// Raw is the only mode that does not read from the DuckDB-backed rows.
    /// </summary>
    Raw,
    Filtered,
    Tabular,
    Interleaved,
}
