namespace Garneno.App.Bench;

// Load-bench coordination records: the run-indexed outcome and timings, plus the sampled widths a
// repeated run reports.

// One query session's raw outcome: the run-indexed timings, and any fault raised during the
// teardown, recorded on its own so the coordinator can log it against the run.
internal sealed record LoadBenchSessionOutcome(
    LoadBenchTimings Timings,
    Exception TeardownFault);

// The timings a load-bench coordinator observes per completed run, in milliseconds.
internal sealed record LoadBenchTimings(
    double? TPanelsMs,
    double? TFirstCardMs,
    double TCompleteMs,
    double? TFirstRelevantCardMs = null);

// The processing widths sampled after each run — observed, not requested, the same rule as the
// timings; the widths line reports the fan-out the run actually used.
internal sealed record LoadBenchWidths(
    int LlmLoadParallelism,
    int GateParallelism);
