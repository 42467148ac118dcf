/*
 * Holds a SessionContext with a list of failures, each pairing a path with its exception, plus
 * warnings and peak parse concurrency.
 */
using Garneno.Core.Analysis;

namespace Garneno.Core.Sessions;

public sealed record FileBatchLoadResult(
    SessionContext Context,
    IReadOnlyList<FileLoadFailure> Failures)
{
    /// <summary>
    /// Defaults to an empty array when no initializer sets it.
    /// </summary>
    public IReadOnlyList<string> Warnings { get; init; } = Array.Empty<string>();
    public int PeakParseConcurrency { get; init; }
}

public sealed record FileLoadFailure(
    string Path,
    Exception Exception);

