namespace Garneno.App.Viewer.Search;

/// <summary>
/// The three scan modes every Find operation resolves against. This is the
/// shell-level selector's own vocabulary (Find in Text viewer).
/// </summary>
public enum SearchMode
{
    /// <summary>Lowercased substring, literal.</summary>
    Normal,

    /// <summary>Same lowercased-literal as <see cref="Normal"/>, with the
    /// needle delimiter-bounded on both sides in the scanned line.</summary>
    Extended,

    /// <summary>Needle is a real <c>System.Text.RegularExpressions.Regex</c>
    /// pattern.</summary>
    Regex,
}
