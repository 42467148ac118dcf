
namespace Garneno.Agent.Analysis;

/// <summary>
/// Result of Rig-owned detection shape deduplication before writer work.
/// </summary>
public sealed record DetectionDedupeOutcome(
    LogTypeResult Result,
    string ShapeKey,
    string? SharedFromPath,
    bool FromPersistentCache,
    bool Failed,
    Exception? Exception = null,
    int FamilySize = 1);

/// <summary>
/// Aggregate Rig call report for one local detection dedupe pass.
/// </summary>
public sealed record DetectionDedupeReport(
    int Sources,
    int UniqueShapes,
    int DetectorCalls,
    int LlmCalls,
    int DeterministicCalls,
    int CacheHits,
    int PersistentHits,
    int RetriedShapes,
    int FailedShapes);
