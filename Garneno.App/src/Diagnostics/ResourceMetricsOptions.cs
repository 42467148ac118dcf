namespace Garneno.App.Diagnostics;

/// <summary>
/// Resource-metrics emitter options. The collector fires its first reading inside
/// StartAsync and then once per <see cref="IntervalSeconds"/>. A value &lt;= 0
/// disables the collector.
/// </summary>
internal sealed class ResourceMetricsOptions
{
    /// <summary>How often the metrics collector samples. 60 s default.</summary>
    public int IntervalSeconds { get; init; } = 60;
}
