using System.Collections.Generic;

namespace Garneno.App.ViewModels;

/// <summary>
/// One matrix row: a labelled group of column cells with a row total.
/// </summary>
/// <param name="RowKey">Stable identifier for lookup.</param>
/// <param name="RowTotal">Pre-computed row total.</param>
/// <param name="Cells">Per-column cells; count and order MUST match
/// <see cref="WorkflowMatrix.ColumnHeaders"/>.</param>
public sealed record MatrixRow(
    string RowKey,
    int RowTotal,
    IReadOnlyList<MatrixCell> Cells);
