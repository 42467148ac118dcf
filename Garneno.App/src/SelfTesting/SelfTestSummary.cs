namespace Garneno.App.SelfTesting;

/// <summary>
/// The <c>selftest-summary.json</c> document one <c>--selftest</c> run writes.
/// </summary>
public sealed record SelfTestSummary(
    DateTimeOffset CompletedUtc,
    bool Scrubbed,
    SelfTestEnv Env,
    IReadOnlyList<SelfTestPhaseRecord> Phases,
    SelfTestRollup Rollup,
    UnitTestSummary? UnitTests);

/// <summary>The host the run executed on (machine and user names scrubbed on request).</summary>
public sealed record SelfTestEnv(
    string Os,
    string Runtime,
    string Edition,
    string Version,
    string MachineName,
    string UserName,
    bool Ci);

public sealed record SelfTestPhaseRecord(string Name, bool Passed, bool Skipped, long ElapsedMs, string Detail);

public sealed record SelfTestRollup(int Passed, int Failed, int Skipped);

public sealed record UnitTestSummary(
    string Status,
    int Total,
    int Passed,
    int Failed,
    int Skipped,
    long DurationMs,
    string? Notes);

/// <summary>The <c>Counters</c> of a TRX file; inconclusive results count as not executed.</summary>
public sealed record TrxCounts(int Total, int Passed, int Failed, int NotExecuted);
