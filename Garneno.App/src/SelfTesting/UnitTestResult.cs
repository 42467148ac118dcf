namespace Garneno.App.SelfTesting;

/// <summary>
/// Outcome of one <see cref="UnitTestRunner"/> run: <paramref name="Skipped"/> marks a run
/// that never started, <paramref name="Error"/> the reason a run did not complete.
/// </summary>
public sealed class UnitTestResult(
    bool Skipped,
    string? Error,
    int TotalTests,
    int Passed,
    int Failed,
    int Skipped_,
    TimeSpan Duration,
    string? LogPath = null)
{
    public UnitTestStatus Status { get; } =
        Skipped ? UnitTestStatus.Skipped
        : Error is not null || Failed > 0 ? UnitTestStatus.Failed
        : UnitTestStatus.Ran;

    public string? Notes { get; } = Error;

    public int Total { get; } = TotalTests;

    public int Passed { get; } = Passed;

    public int Failed { get; } = Failed;

    /// <summary>Tests not executed (skipped or inconclusive).</summary>
    public int Skipped { get; } = Skipped_;

    public TimeSpan Duration { get; } = Duration;

    public string? LogPath { get; } = LogPath;
}
