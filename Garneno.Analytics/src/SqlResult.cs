using System.Collections.Generic;

namespace Garneno.Analytics;

/// <summary>
/// A user-SQL result for the workbench: column names, rows of nullable values, the elapsed
/// time the query took to execute, and whether the row set was capped on read.
/// </summary>
public sealed record SqlResult(
    IReadOnlyList<string> Columns,
    IReadOnlyList<IReadOnlyList<object?>> Rows,
    long ElapsedMs,
    bool Truncated);
