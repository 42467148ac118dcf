/*
 * Two immutable records carry load-benchmark data: one describes the input corpus, the other holds
 * per-purpose call counts and in-flight peaks.
 */
namespace Garneno.App.Bench;

internal sealed record LoadBenchCorpusInfo(
    string Source,
    int Files,
    int Shapes,
    long BytesPerFile,
    int Seed);

internal sealed record LoadBenchCounters(
    IReadOnlyDictionary<string, int> LlmCallsByPurpose,
    IReadOnlyDictionary<string, int> LlmInFlightHighWaterByPurpose,
    int GlobalInFlightHighWater,
    int TotalFakeCalls,
    int AuditLlmEntries,
    int TransportCreateCalls);
