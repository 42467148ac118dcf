using System.Threading;

namespace Garneno.Llm;

/// <summary>
/// Singleton epoch counter for LLM configuration changes.
/// Exposed to downstream consumers via <see cref="ILlmConfigurationEpoch"/>.
/// </summary>
/// <remarks>
/// Consumers that stamp a content key with their current provider, model, or
/// LLM-configuration identity fold <c>epoch:{Epoch}</c> into that key; paths that change
/// the effective LLM configuration call <see cref="Invalidate"/> so that older results,
/// which captured an earlier epoch, are discarded.
/// </remarks>
public sealed class LlmConfigurationEpoch : ILlmConfigurationEpoch
{
    /// <summary>
    /// Starts at 0 and changes only through Interlocked. After int.MaxValue increments it wraps to
    /// a negative value.
    /// </summary>
    private int _epoch;

    /// <summary>Current epoch value. Always positive after <see cref="Invalidate"/> is called at least once.</summary>
    public int Epoch => Volatile.Read(ref _epoch);

    /// <summary>
    /// Advances the epoch so that every previously-captured epoch snapshot is treated as
    /// stale.
    /// </summary>
    public void Invalidate()
        => Interlocked.Increment(ref _epoch);
}
