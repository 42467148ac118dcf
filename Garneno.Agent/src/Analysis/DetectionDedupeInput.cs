/*
 * Immutable record holding a file path string and a base format string.
 */
namespace Garneno.Agent.Analysis;

public sealed record DetectionDedupeInput(
    string FilePath,
    string BaseFormat);
