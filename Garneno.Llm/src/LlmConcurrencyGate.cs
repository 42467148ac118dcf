namespace Garneno.Llm;

/// <summary>
/// A single application-wide LLM concurrency gate: a <c>SemaphoreSlim</c> sized to a
/// user-configurable parallelism (default <c>4</c>, clamped to <c>[1,8]</c>).
/// </summary>
/// <remarks>
/// The gate never uses an unbounded semaphore: its permit count is the bounded
/// parallelism the user configured, fixed at construction.
/// </remarks>
public sealed class LlmConcurrencyGate : IDisposable
{
    /// <summary>The default parallelism (4) used when no value is supplied.</summary>
    public const int DefaultParallelism = 4;

    /// <summary>The minimum allowed parallelism (1) — a configured <c>0</c> clamps up to this.</summary>
    public const int MinParallelism = 1;

    /// <summary>The maximum allowed parallelism (8) — a configured <c>99</c> clamps down to this.</summary>
    public const int MaxParallelism = 8;

    /// <summary>
    /// Readonly and created once in the constructor, so the permit count cannot change after
    /// construction.
    /// </summary>
    private readonly SemaphoreSlim _semaphore;

    /// <summary>
    /// Creates the gate whose parallelism is the configured value clamped to
    /// <c>[MinParallelism, MaxParallelism]</c> via <see cref="Math.Clamp(int,int,int)"/>.
    /// The semaphore is sized to the clamped value — the permit count never exceeds
    /// <see cref="MaxParallelism"/>.
    /// </summary>
    /// <param name="configuredParallelism">The raw configured parallelism; clamped
    /// into [<see cref="MinParallelism"/>..<see cref="MaxParallelism"/>].</param>
    public LlmConcurrencyGate(int configuredParallelism = DefaultParallelism)
    {
        // Out-of-range values clamp instead of throwing: 0 or -5 become 1, and 99 becomes 8.
        Parallelism = Math.Clamp(configuredParallelism, MinParallelism, MaxParallelism);
        // The maximum count equals the initial count, so calling Release more often than WaitAsync
        // throws SemaphoreFullException rather than quietly raising parallelism above the clamp.
        _semaphore = new SemaphoreSlim(Parallelism, Parallelism);
    }

    /// <summary>The post-clamp parallelism — the value the semaphore is sized to (in [1..8]).</summary>
    public int Parallelism { get; }

    /// <summary>Acquires a permit, back-pressuring (queueing) callers beyond Parallelism.</summary>
    public Task WaitAsync(CancellationToken cancellationToken)
        => _semaphore.WaitAsync(cancellationToken);

    /// <summary>Releases a previously-acquired permit back to the gate.</summary>
    public void Release() => _semaphore.Release();

    /// <summary>Disposes the underlying <see cref="SemaphoreSlim"/>.</summary>
    public void Dispose() => _semaphore.Dispose();
}
