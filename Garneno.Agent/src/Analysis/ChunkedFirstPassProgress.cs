/*
 * Immutable progress snapshot holding groups completed out of total, findings accumulated, and an
 * optional last group label.
 */
namespace Garneno.Agent.Analysis;

public sealed record ChunkedFirstPassProgress(
    int GroupsCompleted,
    int TotalGroups,
    int FindingsAccumulated,
    string? LastCompletedGroupLabel = null);
