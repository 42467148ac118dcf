/*
 * Record giving one bench check's name, pass or fail result, and detail text.
 */
namespace Garneno.App.Bench;

internal sealed record LoadBenchAssertDto(
    string Name,
    bool Passed,
    string Detail);
