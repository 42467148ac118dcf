using System.Collections.Generic;
using Garneno.Core.Diagnostics;

namespace Garneno.App.Bench;

/// <summary>
/// Structured capture of the load audit-log evidence, built from decoded <see cref="PhaseRecord"/>s, the
/// recorded wire calls and the bench counters, together with the expected values a run is checked against.
/// </summary>
internal sealed record LoadBenchEvidence(
    bool RootHarvested,
    IReadOnlyList<PhaseRecord> Phases,
    IReadOnlyList<string> ExpectedPhases,
    IReadOnlyList<BenchRecordedCall> WireCalls,
    IReadOnlyList<string> WireProbeRawValues,
    int DetectionCalls,
    int SynthesisCalls,
    int FirstPassCalls,
    int TotalFakeCalls,
    int DetectionInFlightHighWater,
    int GlobalInFlightHighWater,
    int GateParallelism,
    int AuditLlmCallEntries,
    int TransportCreateCalls,
    int? ExpectedDetectionCalls,
    int? ExpectedFirstPassGroups,
    int? ExpectedSynthesisCalls,
    int? ExpectedUniqueShapes = null,
    int? ExpectedDetectionCacheHits = null,
    int? ExpectedPersistentHits = null,
    bool FakeMode = true,
    int? ExpectedMinPriorPersistedLabels = null,
    int PriorPersistedDetectionLabels = 0,
    int? ExpectedPreflightProbeOpens = null,
    string? SessionTeardownFault = null);
