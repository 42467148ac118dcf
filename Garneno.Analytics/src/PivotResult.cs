using System.Collections.Generic;

namespace Garneno.Analytics;

/// <summary>
/// A row <c>×</c> column crosstab. <see cref="ColumnKeys"/> are the column headers,
/// <see cref="Rows"/> are the crosstab rows, and each row carries a per-column count
/// plus its own <see cref="PivotRow.RowTotal"/>.
/// </summary>
public sealed record PivotResult(
    IReadOnlyList<string> ColumnKeys,
    IReadOnlyList<PivotRow> Rows);

/// <summary>
/// One crosstab row, with Cells keyed by column header; RowTotal is stored as passed, never derived
/// from Cells.
/// </summary>
public sealed record PivotRow(
    string RowKey,
    IReadOnlyDictionary<string, int> Cells,
    int RowTotal);
