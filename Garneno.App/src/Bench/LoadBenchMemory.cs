namespace Garneno.App.Bench;

/// <summary>The memory readings of a load-bench run.</summary>
/// <param name="PeakWorkingSetBytes">The peak working set, in bytes.</param>
/// <param name="PostLoadHeapBytes">The managed heap size after the load, in bytes.</param>
internal sealed record LoadBenchMemory(long PeakWorkingSetBytes, long PostLoadHeapBytes);
