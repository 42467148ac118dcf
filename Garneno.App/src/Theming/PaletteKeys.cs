/*
 * Names, as plain strings, the resource entries that hold each palette brush: one constant per
 * single-purpose role, plus an ordered set of six accent keys.
 */
namespace Garneno.App.Theming;

/// <summary>
/// Dynamic-resource keys for the Garneno theme palette. Controls look up their brushes
/// through these keys at runtime.
/// </summary>
internal static class PaletteKeys
{
    /// <summary>
    /// Each value must match the resource key text exactly, because lookups compare the whole
    /// string.
    /// </summary>
    internal const string OverlayCardBorderBrush = "GarnenoOverlayCardBorderBrush";
    internal const string LinkBrush = "GarnenoLinkBrush";
    internal const string SuccessForegroundBrush = "GarnenoSuccessForegroundBrush";
    internal const string WarnForegroundBrush = "GarnenoWarnForegroundBrush";
    internal const string ErrorForegroundBrush = "GarnenoErrorForegroundBrush";
    internal const string MutedTextBrush = "GarnenoMutedTextBrush";
    internal const string SearchHitBrush = "GarnenoSearchHitBrush";
    internal const string SearchHitCurrentBrush = "GarnenoSearchHitCurrentBrush";
    internal const string SeverityTraceBrush = "GarnenoSeverityTraceBrush";
    internal const string SeverityUnknownBrush = "GarnenoSeverityUnknownBrush";

    /// <summary>
    /// Readonly fixes only the array reference, so its six elements (index 0 for Accent1 through
    /// index 5 for Accent6) can still be reassigned.
    /// </summary>
    internal static readonly string[] SourceAccentBrushes =
    [
        "GarnenoSourceAccent1Brush",
        "GarnenoSourceAccent2Brush",
        "GarnenoSourceAccent3Brush",
        "GarnenoSourceAccent4Brush",
        "GarnenoSourceAccent5Brush",
        "GarnenoSourceAccent6Brush",
    ];
}
