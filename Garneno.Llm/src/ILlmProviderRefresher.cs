namespace Garneno.Llm;

/// <summary>
/// Makes provider configuration rows added at runtime visible in-process without a restart.
/// </summary>
public interface ILlmProviderRefresher
{
    /// <summary>Invalidate cached provider snapshots, refresh the LLM provider registry, and rebuild the resolver's catalog so a newly installed provider row is visible to the next chat turn without a restart.</summary>
    /// <param name="cancellationToken">Cancellation token.</param>
    Task InvalidateAndRebuildAsync(CancellationToken cancellationToken = default);
}
