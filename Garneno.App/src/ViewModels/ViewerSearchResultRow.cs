/*
 * Wraps one line's search hits as a display row, exposing its line number and a formatted label.
 */
namespace Garneno.App.ViewModels;

using Garneno.App.Viewer.Search;
using System;
using System.Globalization;

/// <summary>
/// Display row for viewer search hits.
/// </summary>
public sealed class ViewerSearchResultRow {
    public ViewerSearchResultRow(SearchLineHits lineHits) {
        ArgumentNullException.ThrowIfNull(lineHits);
        LineHits = lineHits;
    }

    public SearchLineHits LineHits { get; }

    public long LineNumber => LineHits.LineNumber;

    public string Display => string.Create(CultureInfo.InvariantCulture, $"Line {LineHits.LineNumber + 1:N0}: {LineHits.LineText}");
}
