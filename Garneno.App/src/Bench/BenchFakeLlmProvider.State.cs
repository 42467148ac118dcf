using System.Collections.Concurrent;
using Garneno.Llm;

namespace Garneno.App.Bench;

/// <summary>The fake provider's counters: per-purpose calls and in-flight high-water, the global in-flight high-water and the recorded calls.</summary>
internal sealed partial class BenchFakeLlmProvider
{
    /// <summary>The model id every fake reply carries.</summary>
    public const string FakeModelId = "bench-fake-model";

    private readonly BenchFakeLlmLatencies _latencies;
    private readonly ConcurrentDictionary<LlmPurpose, PurposeCounter> _counters;
    private readonly ConcurrentQueue<BenchRecordedCall> _recorded;
    private int _globalInFlight;
    private int _globalInFlightHighWater;

    private sealed partial class PurposeCounter
    {
        private int _calls;
        private int _highWater;
        private int _inFlight;
    }
}
