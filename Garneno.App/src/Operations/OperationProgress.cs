using System;

namespace Garneno.App.Operations;

/// <summary>
/// One progress tick the UI receives during a long-running operation.
/// Stage carries the operation-specific variant; the rest of the fields
/// are common.
/// </summary>
public sealed record OperationProgress<TStage>(
    TStage Stage,
    string CurrentItem,
    long BytesProcessed,
    long BytesTotal,
    int FilesProcessed,
    int FilesTotal,
    double OverallPercent,
    TimeSpan Elapsed,
    TimeSpan? Etr) where TStage : struct, Enum;
