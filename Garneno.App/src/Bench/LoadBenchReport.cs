using System.Globalization;
using System.Text;
using System.Text.Json;
using Garneno.Core.Diagnostics;

namespace Garneno.App.Bench;

/// <summary>
/// One <c>--loadbench</c> run: the corpus, widths, the harvested phase tree, LLM counters,
/// timings, memory and assert verdicts; rendered as a console table or as JSON.
/// </summary>
internal sealed record LoadBenchReport(
    string Report,
    LoadBenchCorpusInfo Corpus,
    LoadBenchWidths Widths,
    IReadOnlyList<LoadBenchPhase> Phases,
    LoadBenchCounters Counters,
    LoadBenchTimings Timings,
    LoadBenchMemory Memory,
    IReadOnlyList<LoadBenchAssertDto> Asserts)
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    public static LoadBenchPhase ToPhaseDto(PhaseRecord record) =>
        new(record.PhaseId, record.ParentPhaseId, record.Name, record.DurationMs, record.PeakConcurrency, record.Detail);

    public string ToJson() => JsonSerializer.Serialize(this, JsonOptions);

    public string RenderTable()
    {
        var inv = CultureInfo.InvariantCulture;
        var sb = new StringBuilder();
        sb.AppendLine(inv, $"{Report} — {Corpus.Source} corpus: {Corpus.Files} file(s), {Corpus.Shapes} shape(s), {Corpus.BytesPerFile:N0} bytes/file, seed {Corpus.Seed}");
        sb.AppendLine(inv, $"widths: llm-load {Widths.LlmLoadParallelism}, gate {Widths.GateParallelism}");
        sb.AppendLine(inv, $"timings: panels {Ms(Timings.TPanelsMs)}, first card {Ms(Timings.TFirstCardMs)}, first relevant card {Ms(Timings.TFirstRelevantCardMs)}, complete {Timings.TCompleteMs:F0} ms");
        sb.AppendLine("phases:");
        // Children are listed under their parent, roots first, in harvest order.
        void Walk(string? parent, int depth)
        {
            foreach (var phase in Phases.Where(p => string.Equals(p.ParentId, parent, StringComparison.Ordinal)))
            {
                sb.AppendLine(inv, $"  {new string(' ', depth * 2)}{phase.Name,-32} {phase.DurationMs,10:F0} ms  peak {phase.PeakConcurrency}");
                Walk(phase.Id, depth + 1);
            }
        }
        Walk(null, 0);
        sb.AppendLine(inv, $"llm: {Counters.TotalFakeCalls} call(s), global in-flight high-water {Counters.GlobalInFlightHighWater}, audit llm entries {Counters.AuditLlmEntries}, transports {Counters.TransportCreateCalls}");
        foreach (var (purpose, calls) in Counters.LlmCallsByPurpose.OrderBy(p => p.Key, StringComparer.Ordinal))
            sb.AppendLine(inv, $"  {purpose,-24} {calls,5} call(s), in-flight high-water {Counters.LlmInFlightHighWaterByPurpose.GetValueOrDefault(purpose)}");
        sb.AppendLine(inv, $"memory: peak working set {Memory.PeakWorkingSetBytes / (1024 * 1024):N0} MiB, heap after load {Memory.PostLoadHeapBytes / (1024 * 1024):N0} MiB");
        sb.AppendLine("asserts:");
        foreach (var assert in Asserts)
            sb.AppendLine(inv, $"  {(assert.Passed ? "PASS" : "FAIL")}  {assert.Name}: {assert.Detail}");
        return sb.ToString();

        static string Ms(double? value) => value is { } v ? v.ToString("F0", CultureInfo.InvariantCulture) + " ms" : "—";
    }
}

/// <summary>One harvested load phase as the report carries it.</summary>
internal sealed record LoadBenchPhase(
    string Id,
    string? ParentId,
    string Name,
    double DurationMs,
    int PeakConcurrency,
    IReadOnlyDictionary<string, string> Detail);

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
